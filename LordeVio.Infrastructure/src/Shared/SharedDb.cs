using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;

namespace LordeVio.Infrastructure.Shared;

/// <summary>
/// Merkezi (paylaşılan) SQLite DB'sine erişim. Bağlantı saklanmaz: her çağrı verilen dosya
/// yolundan kısa ömürlü yeni bir bağlantı açar.
/// </summary>
public sealed class SharedDb
{
    public SharedDb(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    /// <summary>
    /// ReadWrite mode never creates the file, so a missing shared DB fails on Open instead of
    /// making an empty one.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = FilePath,
        Mode = SqliteOpenMode.ReadWrite,
        Cache = SqliteCacheMode.Private,
        Pooling = false,
        DefaultTimeout = 30,
    }.ToString();

    public bool FileExists => File.Exists(FilePath);

    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        // `busy_timeout` bağlantı başına bir pragmadır; her açılan bağlantıda yeniden ayarlanır
        // ki kilitli DB'de hemen hata vermek yerine beklensin.
        try { conn.Execute("PRAGMA foreign_keys=ON; PRAGMA busy_timeout=15000; PRAGMA journal_mode=DELETE;"); }
        catch { conn.Dispose(); throw; }
        return conn;
    }

    /// <summary>Merkezi DB dosyası var ve açılıp sorgulanabiliyor mu? İstisna fırlatmaz;
    /// herhangi bir hatada false döner.</summary>
    public bool Probe()
    {
        try
        {
            // Checked first because Open would otherwise fail with an exception for a missing
            // file.
            if (!File.Exists(FilePath))
            {
                return false;
            }

            using var conn = Open();
            conn.ExecuteScalar<long>("SELECT 1");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Yerel saati sabit biçimde (yyyy-MM-dd HH:mm:ss) yazar.</summary>
    public static string FormatDate(DateTime local) => local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or unparsable input returns DateTime.MinValue rather than throwing; callers must treat
    /// that as "no date".
    /// </summary>
    public static DateTime ParseDate(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : DateTime.MinValue;

    /// <summary>Değeri iki ondalık haneye (yarım değerler sıfırdan uzağa) yuvarlar.</summary>
    public static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
