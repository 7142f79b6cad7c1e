using System;

namespace LordeVio.Infrastructure.Sync;

/// <summary>
/// Bağlantı durumu; yalnız değiştiğinde tek <see cref="Changed"/> olayı tetiklenir.
/// </summary>
public sealed class ConnectivityState
{
    /// <summary>
    /// Volatile because the worker writes it while other threads read IsOnline.
    /// </summary>
    private volatile bool _isOnline = true;

    /// <summary>İlk kontrolden önce "çevrimiçi" varsayılır.</summary>
    public bool IsOnline => _isOnline;

    public event Action? Changed;

    public void Report(bool isOnline)
    {
        if (_isOnline == isOnline)
        {
            return;
        }
        _isOnline = isOnline;
        // The event fires on the thread that called Report, which is the worker loop here.
        Changed?.Invoke();
    }
}
