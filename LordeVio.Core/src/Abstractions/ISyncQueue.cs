/*
 * Queues server calls to send later: EnqueueAsync returns the new item's id, which the Mark calls
 * then use to move the item between Pending, Syncing, Synced and Failed.
 */
namespace LordeVio.Core.Abstractions;

public interface ISyncQueue
{
    Task<long> EnqueueAsync(string operationType, string method, string path, string payloadJson, string idempotencyKey, CancellationToken ct = default);
    Task<IReadOnlyList<SyncQueueItem>> GetPendingOrFailedAsync(CancellationToken ct);
    Task MarkSyncingAsync(long id, CancellationToken ct);
    Task MarkSyncedAsync(long id, string serverId, CancellationToken ct);
    Task MarkFailedAsync(long id, string error, CancellationToken ct);
    Task MarkPendingAsync(long id, string error, CancellationToken ct);
    /// <summary>
    /// Returns items still marked Syncing, separate from the pending-or-failed list.
    /// </summary>
    Task<IReadOnlyList<SyncQueueItem>> GetStuckSyncingAsync(CancellationToken ct);
}
