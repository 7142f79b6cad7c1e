using Dapper;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Settings;
using LordeVio.Infrastructure.Shared;
using LordeVio.Infrastructure.Sync;
using LordeVio.Stubs;
using Microsoft.Data.Sqlite;

// PosPaths.DataDir is static, so tests that point it at their own folder must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordeVio.Tests.Shared;

/// <summary>
/// A terminal joined the way App.ConfigureServices joins it, with PosPaths.DataDir in a new temp
/// folder and the back-office stand-in database (BackOfficeDemoDb) beside it.
/// </summary>
public sealed class BackOfficeTerminal : IDisposable
{
    public string Dir { get; }
    public SharedDb Db { get; }
    public JsonSettingsStore Settings { get; } = new();
    public PosDatabase Local { get; }
    public LocalCatalogStore Catalog { get; }
    public CachedCashierStore CashierCache { get; }
    public CachedQuickScreenStore QuickScreenCache { get; }
    public CachedTerminalConfigStore TerminalConfig { get; }
    public SharedDbKernelClient Api { get; }
    public CatalogSyncService Sync { get; }

    /// <param name="deviceKey">Key saved in settings.json, as App start-up saves "demo" when a demo device exists.</param>
    public BackOfficeTerminal(string? deviceKey = BackOfficeDemoDb.DemoDeviceKey)
    {
        Dir = Directory.CreateTempSubdirectory("lordevio-").FullName;
        PosPaths.DataDir = Dir;
        var dbPath = Path.Combine(Dir, "lanvelixkasa.db");
        BackOfficeDemoDb.Create(dbPath);
        Db = new SharedDb(dbPath);
        SharedSchema.Ensure(Db);
        if (deviceKey is not null)
        {
            var s = Settings.Load();
            s.DeviceKey = deviceKey;
            Settings.Save(s);
        }

        Local = new PosDatabase();
        Catalog = new LocalCatalogStore(Local);
        CashierCache = new CachedCashierStore(Local);
        QuickScreenCache = new CachedQuickScreenStore(Local);
        TerminalConfig = new CachedTerminalConfigStore(Local);
        Api = new SharedDbKernelClient(Db, Settings, () => PosPaths.IniDeviceKey());
        Sync = new CatalogSyncService(Api, Catalog, Settings, QuickScreenCache, CashierCache, TerminalConfig);
    }

    /// <summary>Runs SQL on the back-office database, as the back-office program would.</summary>
    public void BackOffice(string sql, object? param = null)
    {
        using var cn = Db.Open();
        cn.Execute(sql, param);
    }

    public T BackOfficeScalar<T>(string sql, object? param = null)
    {
        using var cn = Db.Open();
        return cn.ExecuteScalar<T>(sql, param)!;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
