/*
 * Keeps a queue of operations (operation type, method, path, JSON payload, idempotency key) in the
 * sync_queue table, with status stored as PENDING, SYNCING, SYNCED or FAILED text. Enqueue adds a
 * PENDING row, the two read methods select rows by status, and the Mark methods move one row
 * between statuses. Every method opens and disposes its own connection, and timestamps are written
 * as round-trip UTC text that Map parses back.
 */
using LordeVio.Core.Abstractions;
using Dapper;
using System.Globalization;

namespace LordeVio.Infrastructure.Data;

public sealed class SyncQueueStore : ISyncQueue
{
    private readonly PosDatabase _database;

    public SyncQueueStore(PosDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Returns the new row's id; the row always starts as PENDING.
    /// </summary>
    public async Task<long> EnqueueAsync(string operationType, string method, string path, string payloadJson, string idempotencyKey, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        // The insert and last_insert_rowid run in one batch on the same connection, so the id
        // returned belongs to this row.
        const string sql = @"INSERT INTO sync_queue (created_at, operation_type, method, path, payload_json, idempotency_key, status)
VALUES (@Now, @OperationType, @Method, @Path, @PayloadJson, @IdempotencyKey, 'PENDING');
SELECT last_insert_rowid();";
        return await connection.ExecuteScalarAsync<long>(sql, new
        {
            Now = DateTime.UtcNow.ToString("O"),
            OperationType = operationType,
            Method = method,
            Path = path,
            PayloadJson = payloadJson,
            IdempotencyKey = idempotencyKey
        });
    }

    public async Task<IReadOnlyList<SyncQueueItem>> GetPendingOrFailedAsync(CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        // Failed rows come back together with pending ones, ordered by ascending id.
        var rows = await connection.QueryAsync<Row>("SELECT * FROM sync_queue WHERE status IN ('PENDING','FAILED') ORDER BY id ASC");
        return rows.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<SyncQueueItem>> GetStuckSyncingAsync(CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        // These are rows last marked SYNCING that have not since been moved to SYNCED, FAILED or
        // PENDING.
        var rows = await connection.QueryAsync<Row>("SELECT * FROM sync_queue WHERE status = 'SYNCING' ORDER BY id ASC");
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Only this update raises attempt_count, so a row marked SYNCING three times reads 3.
    /// </summary>
    public Task MarkSyncingAsync(long id, CancellationToken ct)
        => ExecuteAsync("UPDATE sync_queue SET status='SYNCING', attempt_count = attempt_count + 1, last_attempt_at=@Now WHERE id=@Id", new { Id = id, Now = DateTime.UtcNow.ToString("O") });

    /// <summary>
    /// last_error is cleared so a synced row keeps no error from an earlier attempt.
    /// </summary>
    public Task MarkSyncedAsync(long id, string serverId, CancellationToken ct)
        => ExecuteAsync("UPDATE sync_queue SET status='SYNCED', synced_at=@Now, synced_server_id=@ServerId, last_error=NULL WHERE id=@Id", new { Id = id, Now = DateTime.UtcNow.ToString("O"), ServerId = serverId });

    /// <summary>
    /// attempt_count and last_attempt_at are left as they were; only the status and error change.
    /// </summary>
    public Task MarkFailedAsync(long id, string error, CancellationToken ct)
        => ExecuteAsync("UPDATE sync_queue SET status='FAILED', last_error=@Error WHERE id=@Id", new { Id = id, Error = error });

    /// <summary>
    /// Same as MarkFailedAsync except the status returns to PENDING.
    /// </summary>
    public Task MarkPendingAsync(long id, string error, CancellationToken ct)
        => ExecuteAsync("UPDATE sync_queue SET status='PENDING', last_error=@Error WHERE id=@Id", new { Id = id, Error = error });

    /// <summary>
    /// Opens a fresh connection for one statement and disposes it when the statement finishes.
    /// </summary>
    private async Task ExecuteAsync(string sql, object parameters)
    {
        using var connection = _database.OpenConnection();
        await connection.ExecuteAsync(sql, parameters);
    }

    /// <summary>
    /// Timestamps are stored as round-trip UTC text, so they are parsed back as UTC; null text
    /// stays null.
    /// </summary>
    private static SyncQueueItem Map(Row r) => new()
    {
        Id = r.id,
        CreatedAtUtc = DateTime.Parse(r.created_at, null, DateTimeStyles.RoundtripKind),
        OperationType = r.operation_type,
        Method = r.method,
        Path = r.path,
        PayloadJson = r.payload_json,
        IdempotencyKey = r.idempotency_key,
        Status = r.status switch
        {
            "PENDING" => SyncStatus.Pending,
            "SYNCING" => SyncStatus.Syncing,
            "SYNCED" => SyncStatus.Synced,
            _ => SyncStatus.Failed
        },
        AttemptCount = r.attempt_count,
        LastAttemptAtUtc = r.last_attempt_at is null ? null : DateTime.Parse(r.last_attempt_at, null, DateTimeStyles.RoundtripKind),
        LastError = r.last_error,
        SyncedAtUtc = r.synced_at is null ? null : DateTime.Parse(r.synced_at, null, DateTimeStyles.RoundtripKind),
        SyncedServerId = r.synced_server_id
    };

    /// <summary>
    /// Property names match the column names so Dapper fills them from SELECT *; the nullable ones
    /// mirror columns that stay NULL until an attempt, error or sync.
    /// </summary>
    private sealed class Row
    {
        public long id { get; set; }
        public string created_at { get; set; } = "";
        public string operation_type { get; set; } = "";
        public string method { get; set; } = "";
        public string path { get; set; } = "";
        public string payload_json { get; set; } = "";
        public string idempotency_key { get; set; } = "";
        /// <summary>
        /// Map turns any text other than PENDING, SYNCING or SYNCED into SyncStatus.Failed, so
        /// "DONE" would read back as Failed.
        /// </summary>
        public string status { get; set; } = "";
        public int attempt_count { get; set; }
        public string? last_attempt_at { get; set; }
        public string? last_error { get; set; }
        public string? synced_at { get; set; }
        public string? synced_server_id { get; set; }
    }
}
