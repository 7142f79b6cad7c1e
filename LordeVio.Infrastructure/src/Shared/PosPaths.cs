using System;
using System.IO;

namespace LordeVio.Infrastructure.Shared;

/// <summary>
/// Uygulamanın dosya yolları: yerel veri klasörü (kuyruk, ayarlar, cihaz, crash-log) ve
/// lordevio.ini `[Database] Path` ile gösterilen merkezi (paylaşılan) SQLite DB yolu.
/// Merkezi DB yolu ve cihaz anahtarı her çağrıda INI'den yeniden okunur.
/// </summary>
public static class PosPaths
{
    public const string Product = "LordeVio";
    public const string IniFileName = "lordevio.ini";

    // Yerel veri klasörü; lisans modülünün kullandığı klasörle aynıdır.
    private static string? _dataDir;
    /// <summary>
    /// Resolved lazily once and cached; the setter lets the folder be overridden before first use.
    /// </summary>
    public static string DataDir { get => _dataDir ??= LordeVio.Licensing.LordeVioLicense.DataDir(Product); set => _dataDir = value; }
    public static string LocalDbPath => Path.Combine(DataDir, "pos.db");
    public static string SettingsPath => Path.Combine(DataDir, "settings.json");
    public static string DeviceFilePath => Path.Combine(DataDir, "device.json");
    public static string CrashLogPath => Path.Combine(DataDir, "crash.log");

    // Uygulama dizinindeki lordevio.ini.
    public static string IniPath => Path.Combine(AppContext.BaseDirectory, IniFileName);

    // Eski sürümlerin kullandığı %LocalAppData% konumu.
    public static string LegacyDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product);

    /// <summary>Yeni veri klasöründe pos.db yoksa eski %LocalAppData% konumundaki dosyaları
    /// (var olanların üzerine yazmadan) yeni konuma kopyalar. Hatalar yutulur.</summary>
    public static void MigrateLegacyFiles()
    {
        try
        {
            var legacy = LegacyDataDir;
            if (!Directory.Exists(legacy))
            {
                return;
            }

            var target = DataDir;
            Directory.CreateDirectory(target);
            // An existing pos.db means migration already happened or the new location is in use,
            // so nothing is copied.
            if (File.Exists(LocalDbPath))
            {
                return;
            }

            // The -wal and -shm files are copied with pos.db so uncheckpointed writes are not
            // lost.
            foreach (var name in new[] { "pos.db", "pos.db-wal", "pos.db-shm", "settings.json", "device.json", "crash.log" })
            {
                var source = Path.Combine(legacy, name);
                var dest = Path.Combine(target, name);
                if (File.Exists(source) && !File.Exists(dest))
                {
                    File.Copy(source, dest);
                }
            }
        }
        catch
        {
            // Geçiş başarısız olsa bile normal akış yeni boş kuyrukla çalışır.
        }
    }

    /// <summary>Merkezi (ağ) SQLite DB'sine tam yol: INI içindeki `[Database] Path`'ten çözülür
    /// (ortam değişkenleri açılır, göreli yol uygulama dizinine göre tam yola çevrilir);
    /// değer yoksa uygulama dizinindeki varsayılan dosya adı kullanılır.</summary>
    public static string ResolveSharedDbPath() => ResolveSharedDbPath(IniPath, AppContext.BaseDirectory);

    /// <summary>Verilen INI dosyası ve taban dizinle merkezi DB yolunu çözer.</summary>
    public static string ResolveSharedDbPath(string iniPath, string baseDir)
    {
        string? raw = null;
        try { raw = Licensing.IniFile.Read(iniPath, "Database", "Path"); } catch { }
        // Empty or whitespace values fall back to the default file name, which is then resolved
        // against baseDir.
        if (string.IsNullOrWhiteSpace(raw)) raw = "lanvelixkasa.db";
        // Surrounding quotes are stripped because INI values are often written quoted around paths
        // with spaces.
        raw = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
        // GetFullPath normalises "..", so the same file always yields the same string.
        return Path.IsPathRooted(raw) ? Path.GetFullPath(raw) : Path.GetFullPath(Path.Combine(baseDir, raw));
    }

    /// <summary>lordevio.ini `[Device] DeviceKey` değeri; boşsa veya okunamazsa null.</summary>
    public static string? IniDeviceKey()
    {
        try
        {
            var raw = Licensing.IniFile.Read(IniPath, "Device", "DeviceKey");
            // Whitespace-only keys count as absent, matching the null returned when the INI cannot
            // be read.
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }
        catch
        {
            return null;
        }
    }
}
