using System.Threading;
using System.Threading.Tasks;
using LordeVio.Infrastructure.Shared;

namespace LordeVio.Infrastructure.Sync;

/// <summary>
/// Tek bağlantı kontrol noktası: paylaşılan veritabanına erişilebilirliği yoklar.
/// </summary>
public sealed class ConnectivityMonitor
{
    private readonly SharedDb _sharedDb;

    public ConnectivityMonitor(SharedDb sharedDb)
    {
        _sharedDb = sharedDb;
    }

    // Probe senkrondur ve bloklayabilir; çağıranı bloklamamak için arka plan iş parçacığında çalıştırılır.
    public Task<bool> IsOnlineAsync(CancellationToken ct)
        => Task.Run(() => _sharedDb.Probe(), ct);
}
