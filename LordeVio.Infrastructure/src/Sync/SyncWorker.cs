using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LordeVio.Core.Abstractions;
using Microsoft.Extensions.Hosting;

namespace LordeVio.Infrastructure.Sync;

/// <summary>
/// Bekleyen işlemleri arka planda Kernel'a boşaltan servis. Belirli aralıklarla bağlantıyı
/// kontrol eder; çevrimiçiyken kuyruktaki kayıtları sırayla gönderir.
/// </summary>
public sealed class SyncWorker : BackgroundService
{
    /// <summary>
    /// Queue and connectivity are checked every 15 seconds, whether or not the previous round
    /// succeeded.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    private readonly ISyncQueue _queue;
    private readonly IKernelApiClient _api;
    private readonly ConnectivityMonitor _connectivity;
    private readonly ConnectivityState _connectivityState;
    private readonly ISettingsStore _settingsStore;

    public SyncWorker(ISyncQueue queue, IKernelApiClient api, ConnectivityMonitor connectivity, ConnectivityState connectivityState, ISettingsStore settingsStore)
    {
        _queue = queue;
        _api = api;
        _connectivity = connectivity;
        _connectivityState = connectivityState;
        _settingsStore = settingsStore;
    }

    /// <summary>Senkron kuyruk döngüsünden gelen oturum sorunlarını (SESSION_LOCKED/SESSION_REVOKED/UNAUTHORIZED/USER_DISABLED) arayüze bildirir.</summary>
    public event EventHandler<string>? SessionProblem;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Önceki çalıştırmada Syncing'te takılıp kalmış kayıtları Pending'e geri al.
        var stuck = await _queue.GetStuckSyncingAsync(stoppingToken);
        foreach (var item in stuck)
        {
            await _queue.MarkPendingAsync(item.Id, "Önceki çalıştırma yarıda kaldı, tekrar denenecek.", stoppingToken);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var online = await _connectivity.IsOnlineAsync(stoppingToken);
                // Reported before the settings write, so the UI state updates even if saving
                // settings throws.
                _connectivityState.Report(online);

                if (online)
                {
                    var settings = _settingsStore.Load();
                    // Round-trip "O" format keeps the UTC kind and full precision, so the value
                    // parses back exactly.
                    settings.LastOnlineAtUtc = DateTime.UtcNow.ToString("O");
                    _settingsStore.Save(settings);
                    await DrainAsync(stoppingToken);
                }
            }
            catch
            {
                // Ağ/sunucu geçici hatası: sonraki turda tekrar denenir.
            }

            // Delay sits outside the first try so a failure in a round still waits the full
            // interval instead of spinning.
            try
            {
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        var items = await _queue.GetPendingOrFailedAsync(ct);
        foreach (var item in items)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Marked Syncing before sending, so a crash mid-send leaves the item for the startup
            // recovery above.
            await _queue.MarkSyncingAsync(item.Id, ct);
            try
            {
                var response = await _api.SendAsync(item.Method, item.Path, item.PayloadJson, ct);
                var serverId = ExtractServerId(response);
                await _queue.MarkSyncedAsync(item.Id, serverId, ct);
            }
            catch (KernelApiException ex) when (ex.ErrorCode == "DUPLICATE" || ex.StatusCode == 409)
            {
                // Zaten senkronlanmış (POST çift gönderilmiş olabilir): başarı kabul edilir.
                await _queue.MarkSyncedAsync(item.Id, null, ct);
            }
            catch (KernelApiException ex) when (ex.ErrorCode is "SESSION_LOCKED" or "SESSION_REVOKED" or "UNAUTHORIZED" or "USER_DISABLED")
            {
                // Oturum sorunları kuyruk öğesiyle ilgili değil: öğeyi Failed'a al,
                // boşaltmayı durdur ve kullanıcıyı uyar.
                await _queue.MarkFailedAsync(item.Id, ex.Message, ct);
                // Raised after the item is marked Failed; subscribers run on this background
                // thread.
                SessionProblem?.Invoke(this, ex.Message);
                return;
            }
            catch (KernelApiException ex) when (ex.StatusCode >= 400 && ex.StatusCode < 500)
            {
                // Geçici değil, payload'a özgü bir hata: yeniden denemek aynı şekilde başarısız
                // olur. Failed olarak işaretle ve sonraki kayıtlara geç; kayıt elle tekrar
                // denenebilir.
                await _queue.MarkFailedAsync(item.Id, ex.Message, ct);
            }
            catch (Exception ex)
            {
                // Diğer hatalar (ağ kopması, DNS hatası vb.): Pending'e geri al, boşaltmayı
                // durdur; sonraki turda tekrar denenir.
                await _queue.MarkPendingAsync(item.Id, ex.Message, ct);
                return;
            }
        }
    }

    /// <summary>Kernel başarı yanıtındaki `_id`'yi yakalar; yoksa null.</summary>
    private static string? ExtractServerId(string jsonResponse)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonResponse);
            if (doc.RootElement.TryGetProperty("_id", out var idEl))
            {
                return idEl.GetString();
            }
        }
        catch
        {
            // Yanıt JSON değilse null dönülür.
        }

        return null;
    }
}
