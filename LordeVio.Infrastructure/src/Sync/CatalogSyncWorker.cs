/*
 * Hosted background loop that probes connectivity every ten minutes, publishes the result to the
 * shared connectivity state and runs a full catalog refresh only when the probe reports online.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace LordeVio.Infrastructure.Sync;

public sealed class CatalogSyncWorker : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(10);

    private readonly CatalogSyncService _catalogSync;
    private readonly ConnectivityMonitor _connectivity;
    private readonly ConnectivityState _connectivityState;

    public CatalogSyncWorker(CatalogSyncService catalogSync, ConnectivityMonitor connectivity, ConnectivityState connectivityState)
    {
        _catalogSync = catalogSync;
        _connectivity = connectivity;
        _connectivityState = connectivityState;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first probe runs at start-up, before any delay.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // If the probe throws, Report is skipped and the connectivity state keeps its last
                // value.
                var online = await _connectivity.IsOnlineAsync(stoppingToken);
                _connectivityState.Report(online);
                if (online)
                    await _catalogSync.RefreshAsync(stoppingToken);
            }
            catch
            {
                // intentionally swallowed — never crashes the worker.
            }

            try
            {
                // A stop request cancels this wait and ends the loop. If cancellation was
                // swallowed during a refresh, this delay throws at once, so shutdown is not held
                // for ten minutes.
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
