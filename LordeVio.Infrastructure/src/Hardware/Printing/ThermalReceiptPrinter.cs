using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LordeVio.Core.Abstractions;

namespace LordeVio.Infrastructure.Hardware.Printing;

/// <summary>
/// Yazdırma penceresi göstermeden sessiz yazdırma yapan
/// IReceiptPrinter implementasyonu. Çekmece komutu RAW olarak gönderilir.
/// </summary>
public sealed class ThermalReceiptPrinter : IReceiptPrinter
{
    // 80mm kağıt ≈ 302 piksel (96 DPI). A4'e oturtmak termal
    // kâğıdın çok fazla boş alanı kaplamasına yol açıyordu.
    private const double ReceiptWidthPx = 302.0;

    public Task<bool> OpenCashDrawerAsync(string? printerName, byte[] drawerCommand,
        CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            try
            {
                var name = printerName;
                if (string.IsNullOrWhiteSpace(name))
                {
                    // With no printer name given, the drawer command goes to the default print
                    // queue.
                    using var queue = LocalPrintServer.GetDefaultPrintQueue();
                    name = queue.FullName;
                }
                // Any failure, including a missing queue or a send error, is reported as false
                // rather than thrown.
                return RawPrinterHelper.SendBytesToPrinter(name, drawerCommand);
            }
            catch { return false; }
        }, ct);
    }

    public Task PrintAsync(string renderedText, byte[] drawerCommand, string? printerName,
        int copies, CancellationToken ct = default)
    {
        // WPF print objects must be created on the UI thread, so the whole print job runs through
        // the application dispatcher.
        return Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var dialog = new PrintDialog();

            if (!string.IsNullOrWhiteSpace(printerName))
            {
                try
                {
                    using var server = new LocalPrintServer();
                    // Matches on the short queue name; if nothing matches, the dialog keeps its
                    // default printer.
                    var queue = server.GetPrintQueues().FirstOrDefault(q => q.Name == printerName);
                    if (queue != null) dialog.PrintQueue = queue;
                }
                catch { /* fallback: varsayılan printer */ }
            }

            // Termal rulonun kendi doğal genişliği (80mm ≈ 302px) kullanılır,
            // A4'e zorlanmaz. Düşük alan = hızlı işlenme.
            var textBlock = new TextBlock
            {
                Text = renderedText,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                TextWrapping = TextWrapping.NoWrap,
                Width = ReceiptWidthPx
            };
            // Measure and Arrange must run before printing, because the page height below is taken
            // from DesiredSize.
            textBlock.Measure(new Size(ReceiptWidthPx, double.PositiveInfinity));
            textBlock.Arrange(new Rect(new Size(ReceiptWidthPx, textBlock.DesiredSize.Height)));

            var page = new FixedPage
            {
                Width = ReceiptWidthPx,
                Height = textBlock.DesiredSize.Height,
            };
            page.Children.Add(textBlock);

            var fixedDocument = new FixedDocument();
            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
            fixedDocument.Pages.Add(pageContent);

            // Kâğıt boyu bilinsin ki spooler gereksiz A4'lık boş bölüm eklemesin.
            try
            {
                // Page height follows the text, so a longer receipt gets a longer page rather than
                // a fixed sheet size.
                dialog.PrintTicket.PageMediaSize = new PageMediaSize(ReceiptWidthPx, page.Height);
            }
            catch { /* yazıcı desteklemiyorsa sessiz geç */ }

            // Kopya sayısı önce PrintTicket ile verilir; CopyCount
            // desteklenmiyorsa döngüye düşüyoruz.
            var safeCopies = Math.Max(1, copies);
            // True only when the printer reports it can make that many copies itself; MaxCopyCount
            // is null for a printer without copy support.
            var printerMakesCopies = false;
            try
            {
                if (dialog.PrintQueue.GetPrintCapabilities().MaxCopyCount >= safeCopies)
                {
                    dialog.PrintTicket.CopyCount = safeCopies;
                    printerMakesCopies = true;
                }
            }
            catch { /* yazıcı CopyCount'u desteklemiyorsa */ }

            // Example: copies = 3 without CopyCount support prints the document three times;
            // copies of zero or less still print once.
            var loopCount = printerMakesCopies ? 1 : safeCopies;
            for (var i = 0; i < loopCount; i++)
                dialog.PrintDocument(fixedDocument.DocumentPaginator, "LordeVio Fiş");

            // The drawer opens once, after all copies, on whichever queue the dialog finally used.
            if (drawerCommand is { Length: > 0 })
            {
                try
                {
                    RawPrinterHelper.SendBytesToPrinter(dialog.PrintQueue.FullName, drawerCommand);
                }
                catch { /* drawer hatası satışı bozmasın */ }
            }
        }).Task;
    }
}
