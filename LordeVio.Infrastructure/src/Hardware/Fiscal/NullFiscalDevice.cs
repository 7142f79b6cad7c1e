/*
 * Acts as a fiscal device that talks to no hardware. Opening a sale returns a fresh GUID as the
 * session id. Lines, payments and voids are ignored, and finalizing always reports success.
 */
using LordeVio.Core.Abstractions;

namespace LordeVio.Infrastructure.Hardware.Fiscal;

/// <summary>
/// ÖKC kullanılmayan kurulumlar için no-op fiskal cihaz.
/// </summary>
public sealed class NullFiscalDevice : IFiscalDevice
{
    public string DisplayName => "ÖKC Yok (Gayri Resmi Fiş)";
    public bool RequiresConnection => false;

    /// <summary>
    /// A new GUID per call keeps session handles distinct, even though nothing is stored against
    /// them.
    /// </summary>
    public Task<FiscalSessionHandle> OpenSaleAsync(FiscalSaleContext context, CancellationToken ct = default)
        => Task.FromResult(new FiscalSessionHandle(Guid.NewGuid().ToString()));

    public Task AddLineAsync(FiscalSessionHandle session, FiscalLine line, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task ApplyPaymentAsync(FiscalSessionHandle session, FiscalPayment payment, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Always succeeds, so a sale on this device never fails at the fiscal step.
    /// </summary>
    public Task<FiscalFinalizeResult> FinalizeAsync(FiscalSessionHandle session, CancellationToken ct = default)
        => Task.FromResult(new FiscalFinalizeResult(Success: true));

    public Task VoidAsync(FiscalSessionHandle session, CancellationToken ct)
        => Task.CompletedTask;
}
