/*
 * Prints rendered receipt text on a named printer and sends raw bytes to open the drawer.
 */
namespace LordeVio.Core.Abstractions;

public interface IReceiptPrinter
{
    Task PrintAsync(string renderedText, byte[] drawerCommand, string printerName, int copies, CancellationToken ct = default);

    Task<bool> OpenCashDrawerAsync(string printerName, byte[] drawerCommand, CancellationToken ct = default);
}
