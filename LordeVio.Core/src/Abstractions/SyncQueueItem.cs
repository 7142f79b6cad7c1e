/*
 * Describes one queued server call with its sync progress; SyncStatus lists the states ISyncQueue
 * moves items through.
 */
namespace LordeVio.Core.Abstractions;

public enum SyncStatus
{
    Pending,
    Syncing,
    Synced,
    Failed
}

public sealed class SyncQueueItem
{
    public long Id { get; init; }
    public required string OperationType { get; init; }
    public required string Method { get; init; }
    public required string Path { get; init; }
    public required string PayloadJson { get; init; }
    public required string IdempotencyKey { get; init; }
    /// <summary>
    /// The request fields above are init-only, while status, attempt count, error and sync result
    /// can change as the queue updates the item.
    /// </summary>
    public SyncStatus Status { get; set; }
    public int AttemptCount { get; set; }
    public DateTime? LastAttemptAtUtc { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime? SyncedAtUtc { get; set; }
    public string? SyncedServerId { get; set; }
}
