/*
 * Runs one fiscal sale: OpenSaleAsync returns a session handle that every later call takes, so a
 * sale must be opened before lines, payments, finalizing or voiding.
 */
using LordeVio.Core.Domain;

namespace LordeVio.Core.Abstractions;

public interface IFiscalDevice
{
    string DisplayName { get; }
    bool RequiresConnection { get; }
    Task<FiscalSessionHandle> OpenSaleAsync(FiscalSaleContext context, CancellationToken ct = default);
    Task AddLineAsync(FiscalSessionHandle session, FiscalLine line, CancellationToken ct = default);
    Task ApplyPaymentAsync(FiscalSessionHandle session, FiscalPayment payment, CancellationToken ct = default);
    Task<FiscalFinalizeResult> FinalizeAsync(FiscalSessionHandle session, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other calls, VoidAsync has no default token, so every caller must pass one.
    /// </summary>
    Task VoidAsync(FiscalSessionHandle session, CancellationToken ct);
}
