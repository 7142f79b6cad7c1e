using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace LordeVio.Infrastructure.Data;

public sealed class ReceiptSequenceStore
{
    private readonly PosDatabase _database;
    public ReceiptSequenceStore(PosDatabase database) { _database = database; }

    public async Task<long> NextAsync(int year, CancellationToken ct = default)
    {
        using var conn = _database.OpenConnection();
        // The write lock is taken when the transaction begins, so an overlapping call waits until
        // this one has read its number.
        using var tx = conn.BeginTransaction();
        // The upsert starts a year at 1 and adds 1 on each later call, so the row always exists
        // before the read; e.g. the third call in a year returns 3.
        await conn.ExecuteAsync(
            "INSERT INTO receipt_sequence (year, counter) VALUES (@Year, 1)\r\nON CONFLICT(year) DO UPDATE SET counter = counter + 1", new {
 Year = year }, tx);
        var counter = await conn.ExecuteScalarAsync<long>(
            "SELECT counter FROM receipt_sequence WHERE year = @Year", new {
 Year = year }, tx);
        tx.Commit();
        return counter;
    }
}
