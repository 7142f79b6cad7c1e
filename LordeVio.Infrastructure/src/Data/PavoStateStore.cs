using Dapper;

namespace LordeVio.Infrastructure.Data;

/// <summary>
/// Bu terminalin Pavo ÖKC'ye tanıttığı kimliği (fingerprint) ile her gönderilen isteğin artan
/// sıra numarasını PosDatabase'te kalıcı tutar — bir kez üretilen fingerprint değişmez.
/// İlk çalıştırmada otomatik üretilip yazılır.
/// </summary>
public sealed class PavoStateStore
{
    private readonly PosDatabase _database;
    public PavoStateStore(PosDatabase database) => _database = database;

    /// <summary>
    /// Returns the lasting fingerprint and the next sequence number, writing both back before
    /// returning. The first call creates the fingerprint and returns sequence 1, since a missing
    /// row reads as (null, 0).
    /// </summary>
    public async Task<(string Fingerprint, long Sequence)> NextAsync(CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        // The read and the upsert run in one transaction that takes the write lock when it begins,
        // so a concurrent caller waits and reads the sequence written here.
        using var tx = connection.BeginTransaction();
        var existing = await connection.QueryFirstOrDefaultAsync<(string Fingerprint, long LastSequence)>(
            "SELECT fingerprint, last_sequence FROM pavo_state WHERE id = 1", transaction: tx);
        // An empty stored fingerprint is treated like a missing row and is replaced by a new one.
        var fingerprint = string.IsNullOrEmpty(existing.Fingerprint)
            ? $"LordeVio-{Environment.MachineName}-{Guid.NewGuid():N}"
            : existing.Fingerprint;
        var sequence = existing.LastSequence + 1;

        // The fingerprint is written on every call, but it only changes on the first one.
        await connection.ExecuteAsync(
            """
            INSERT INTO pavo_state (id, fingerprint, last_sequence) VALUES (1, @Fingerprint, @Sequence)
            ON CONFLICT(id) DO UPDATE SET fingerprint = @Fingerprint, last_sequence = @Sequence
            """,
            new { Fingerprint = fingerprint, Sequence = sequence }, tx);
        tx.Commit();

        return (fingerprint, sequence);
    }
}
