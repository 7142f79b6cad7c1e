using System.Globalization;
using System.IO.Ports;

namespace LordeVio.Infrastructure.Hardware.Display;

/// <summary>
/// Seri porttan bağlanan rakam göstergesi (pole display): tutar metni + CR gönderilir. Port,
/// aynı ad ve hızla tekrar çağrıldığında açık tutulur; Close ile kapanır.
/// </summary>
public sealed class PoleDisplayService : IDisposable
{
    private readonly object _lock = new();
    private SerialPort? _port;

    /// <summary>Ondalık nokta gönderilmiyorsa gösterge kuruşları sabit iki hane olarak varsayar
    /// (1234.56 → "123456").</summary>
    public static string FormatAmount(decimal amount, bool sendDecimalPoint)
    {
        // Rounding happens before either format, so 12.345 shows as "12.35" or as "1235".
        var rounded = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        return sendDecimalPoint
            ? rounded.ToString("0.00", CultureInfo.InvariantCulture)
            : (rounded * 100m).ToString("0", CultureInfo.InvariantCulture);
    }

    public bool TryShowAmount(string? portName, int baudRate, decimal amount, bool sendDecimalPoint, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(portName))
        {
            error = "Port seçilmedi.";
            return false;
        }

        // Close takes the same lock. Monitor is re-entrant, so calling Close inside this block
        // does not deadlock, and other callers wait until the write finishes.
        lock (_lock)
        {
            try
            {
                if (_port is null || !_port.IsOpen || _port.PortName != portName || _port.BaudRate != baudRate)
                {
                    Close();
                    _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { WriteTimeout = 1000 };
                    _port.Open();
                }

                _port.Write(FormatAmount(amount, sendDecimalPoint) + "\r");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // After any failure, including a write that exceeds the 1000 ms timeout, the port
                // is dropped so the next call opens it afresh.
                Close();
                return false;
            }
        }
    }

    public void Close()
    {
        lock (_lock)
        {
            try { _port?.Close(); } catch { }
            _port?.Dispose();
            _port = null;
        }
    }

    public void Dispose() => Close();
}
