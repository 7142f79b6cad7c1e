/*
 * Picks the IFiscalDevice for a FiscalMode: Pavo is built through an injected delegate, and every
 * other mode gets the one shared no-op device.
 */
using LordeVio.Core.Abstractions;

namespace LordeVio.Infrastructure.Hardware.Fiscal;

public sealed class FiscalDeviceFactory
{
    private readonly NullFiscalDevice _nullDevice;
    /// <summary>
    /// Called on each Pavo resolution; the result is not cached here.
    /// </summary>
    private readonly Func<PavoFiscalDeviceAdapter> _pavoFactory;

    public FiscalDeviceFactory(NullFiscalDevice nullDevice, Func<PavoFiscalDeviceAdapter> pavoFactory)
    {
        _nullDevice = nullDevice;
        _pavoFactory = pavoFactory;
    }

    /// <summary>
    /// Kayıtlı FiscalMode'a göre IFiscalDevice döner.
    /// </summary>
    public IFiscalDevice Resolve(FiscalMode mode)
        => mode switch
        {
            FiscalMode.Pavo => _pavoFactory(),
            _                => _nullDevice
        };
}
