/*
 * Owns the POS's single local SQLite file and how connections to it are opened. The constructor
 * ensures the directory exists, builds the connection string and runs Initialize before returning,
 * so the schema is in place before any store touches it. Initialize creates all tables and indexes
 * if absent, then adds columns an older file may lack, then seeds a receipt template into an empty
 * template table. Stores such as LocalCatalogStore and PavoStateStore call OpenConnection for
 * every operation and dispose the connection themselves; the connection string is the only state
 * kept.
 */
using LordeVio.Infrastructure.Shared;
using Microsoft.Data.Sqlite;

namespace LordeVio.Infrastructure.Data;

/// <summary>
/// POS'un TEK yerel SQLite deposu — yolu PosPaths.LocalDbPath'ten gelir.
/// </summary>
public sealed class PosDatabase
{
    /// <summary>
    /// Built once in the constructor and reused for every connection, so all stores hit the same
    /// file.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Default location used by the parameterless constructor.
    /// </summary>
    private static string DbPath => PosPaths.LocalDbPath;

    public PosDatabase() : this(DbPath) { }

    /// <summary>
    /// Path.GetDirectoryName returns an empty string for a bare file name, and
    /// Directory.CreateDirectory rejects an empty path, so dbPath needs a directory part. An
    /// existing directory is left as is.
    /// </summary>
    public PosDatabase(string dbPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        // The builder turns the path into a well-formed connection string instead of plain
        // concatenation.
        var builder = new SqliteConnectionStringBuilder { DataSource = dbPath };
        _connectionString = builder.ToString();
        // Runs the schema work at construction, so a failure to open or create the file surfaces
        // here rather than in a later store call.
        Initialize();
    }

    /// <summary>
    /// Yerel DB'ye yeni bağlantı açar ve her açılışta journal_mode=WAL, synchronous=FULL,
    /// foreign_keys ve busy_timeout PRAGMA'larını uygular; böylece açılan her bağlantıya
    /// aynı politika geçerli olur.
    /// </summary>
    public SqliteConnection OpenConnection()
    {
        // The caller owns the returned connection and must dispose it; this method keeps no
        // reference to it.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var pragma = connection.CreateCommand();
        // WAL mode is stored in the file, but synchronous, foreign_keys and busy_timeout are
        // per-connection settings in SQLite, which is why they run on every open. foreign_keys=ON
        // makes the REFERENCES clauses and ON DELETE CASCADE take effect, and busy_timeout=5000
        // makes a locked database wait up to 5000 ms before failing as busy.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Order matters: tables first, then column migrations on those tables, then seeding, which
    /// needs receipt_templates to exist. Every step checks before it acts, so running this on each
    /// start leaves an up-to-date file unchanged.
    /// </summary>
    private void Initialize()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite runs each statement of a multi-statement command in turn, so one
        // command creates the whole schema. terminal_config and pavo_state allow only id = 1
        // through their CHECK, which limits each to a single row.
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS products (
              product_id TEXT PRIMARY KEY,
              name TEXT NOT NULL,
              name_normalized TEXT NOT NULL DEFAULT '',
              id2 TEXT NOT NULL DEFAULT '',
              unit_id TEXT NOT NULL,
              unit_code TEXT NOT NULL,
              unit_name TEXT NOT NULL,
              vat_rate_id TEXT,
              vat_rate REAL NOT NULL DEFAULT 0,
              category_id TEXT,
              category_name TEXT,
              is_weighed INTEGER NOT NULL DEFAULT 0,
              default_price REAL NOT NULL DEFAULT 0,
              active INTEGER NOT NULL DEFAULT 1,
              updated_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_products_name_normalized ON products(name_normalized);

            CREATE TABLE IF NOT EXISTS product_barcodes (
              barcode TEXT PRIMARY KEY,
              product_id TEXT NOT NULL REFERENCES products(product_id) ON DELETE CASCADE,
              unit_id TEXT NOT NULL,
              multiplier REAL NOT NULL DEFAULT 1,
              divisor REAL NOT NULL DEFAULT 1,
              is_primary INTEGER NOT NULL DEFAULT 0,
              is_weight_embedded INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS idx_product_barcodes_product ON product_barcodes(product_id);

            CREATE TABLE IF NOT EXISTS sync_queue (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              created_at TEXT NOT NULL,
              operation_type TEXT NOT NULL,
              method TEXT NOT NULL,
              path TEXT NOT NULL,
              payload_json TEXT NOT NULL,
              idempotency_key TEXT NOT NULL,
              status TEXT NOT NULL DEFAULT 'PENDING',
              attempt_count INTEGER NOT NULL DEFAULT 0,
              last_attempt_at TEXT,
              last_error TEXT,
              synced_at TEXT,
              synced_server_id TEXT
            );
            CREATE INDEX IF NOT EXISTS idx_sync_queue_status_id ON sync_queue(status, id);

            CREATE TABLE IF NOT EXISTS shifts (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              id2 TEXT NOT NULL DEFAULT '',
              cashier_id TEXT NOT NULL,
              cashier_name TEXT NOT NULL,
              device_id TEXT NOT NULL,
              opened_at TEXT NOT NULL,
              opening_cash REAL NOT NULL,
              closed_at TEXT,
              closing_cash_counted REAL,
              closing_cash_expected REAL,
              status TEXT NOT NULL DEFAULT 'OPEN',
              synced INTEGER NOT NULL DEFAULT 0,
              synced_server_id TEXT
            );

            CREATE TABLE IF NOT EXISTS cash_movements (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              shift_id INTEGER NOT NULL REFERENCES shifts(id),
              type TEXT NOT NULL,
              amount REAL NOT NULL,
              note TEXT,
              invoice_local_ref INTEGER,
              created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_cash_movements_shift ON cash_movements(shift_id);

            -- Tamamlanan satışların fiş anlık görüntüsü (ürün adları, tutarlar, ödeme parçaları) —
            -- satış ekranındaki "Geçmiş Satışlar" için (bkz. SaleHistoryStore). sync_queue'daki
            -- kernel payload'ı ürün adı/ödeme taşımadığından ayrı tutulur; tamamen yereldir.
            CREATE TABLE IF NOT EXISTS sales_history (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              device_id TEXT NOT NULL,
              invoice_id2 TEXT NOT NULL,
              receipt_no TEXT NOT NULL,
              fiscal_receipt_no TEXT,
              cashier_name TEXT NOT NULL,
              partner_name TEXT,
              created_at TEXT NOT NULL,
              subtotal REAL NOT NULL,
              vat_total REAL NOT NULL,
              discount_rate REAL NOT NULL DEFAULT 0,
              discount_amount REAL NOT NULL DEFAULT 0,
              grand_total REAL NOT NULL,
              lines_json TEXT NOT NULL,
              payments_json TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_sales_history_device_created ON sales_history(device_id, created_at);

            CREATE TABLE IF NOT EXISTS suspended_sales (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              device_id TEXT NOT NULL,
              cashier_id TEXT NOT NULL,
              cashier_name TEXT NOT NULL,
              created_at TEXT NOT NULL,
              cart_json TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_suspended_sales_device ON suspended_sales(device_id);

            -- Aktif (henüz askıya alınmamış/iptal edilmemiş/tamamlanmamış) sepetin otomatik
            -- anlık görüntüsü (bkz. CartDraftStore) — her sepet mutasyonunda debounce'lu olarak
            -- üzerine yazılır. Terminale (kasiyere değil) özeldir: cihazda bir taslak varsa,
            -- ekranı hangi kasiyer açarsa açsın CheckoutViewModel açılışta otomatik geri yükler.
            -- Manuel "Askıya Al"/"İptal Et"/tamamlanan satış gibi bilinçli eylemlerden AYRIDIR
            -- (bkz. suspended_sales) — sepet boşalınca (bu üç eylemin hepsi boşaltır) satır silinir.
            CREATE TABLE IF NOT EXISTS cart_draft (
              device_id TEXT PRIMARY KEY,
              cart_json TEXT NOT NULL,
              cart_discount_rate REAL NOT NULL DEFAULT 0,
              updated_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS cached_cashiers (
              cashier_id TEXT NOT NULL,
              warehouse_id TEXT NOT NULL,
              name TEXT NOT NULL,
              role TEXT NOT NULL DEFAULT '',
              pin_hash TEXT,
              can_apply_discount INTEGER NOT NULL DEFAULT 0,
              max_discount_percent REAL NOT NULL DEFAULT 0,
              updated_at TEXT NOT NULL,
              PRIMARY KEY (cashier_id, warehouse_id)
            );
            CREATE INDEX IF NOT EXISTS idx_cached_cashiers_warehouse ON cached_cashiers(warehouse_id);

            CREATE TABLE IF NOT EXISTS cached_quick_screen_layout (
              warehouse_id TEXT PRIMARY KEY,
              groups_json TEXT NOT NULL,
              updated_at TEXT NOT NULL
            );

            -- Backoffice > POS > Terminaller'den bu cihaza atanan yapılandırmanın önbelleği (bkz.
            -- CachedTerminalConfigStore) — tek satır, sabit id=1. receipt_prefix, fiş numarasının
            -- (bkz. receipt_sequence) değişmeyen ön ekidir.
            CREATE TABLE IF NOT EXISTS terminal_config (
              id INTEGER PRIMARY KEY CHECK (id = 1),
              name TEXT NOT NULL DEFAULT '',
              receipt_prefix TEXT NOT NULL DEFAULT '',
              fiscal_mode TEXT NOT NULL DEFAULT 'none',
              pavo_serial_number TEXT NOT NULL DEFAULT '',
              pavo_ip_address TEXT NOT NULL DEFAULT '',
              pavo_use_http INTEGER NOT NULL DEFAULT 0,
              pavo_port INTEGER NOT NULL DEFAULT 4567,
              warehouse_id TEXT,
              warehouse_name TEXT,
              default_partner_id TEXT,
              default_partner_name TEXT,
              active INTEGER NOT NULL DEFAULT 1,
              updated_at TEXT NOT NULL
            );

            -- Fiş numarasının yıl bazlı yerel sayacı (bkz. ReceiptSequenceStore) — terminal_config'teki
            -- receipt_prefix ile birleştirilip {prefix}{yil}{9 haneli sira} basılır. Terminale özgü
            -- prefix benzersiz olduğu için bu sayacın terminaller arası koordinasyona ihtiyacı yoktur.
            CREATE TABLE IF NOT EXISTS receipt_sequence (
              year INTEGER PRIMARY KEY,
              counter INTEGER NOT NULL DEFAULT 0
            );

            -- Pavo cihazının bu terminali tanıması için gereken kalıcı kimlik (fingerprint) + cihaza
            -- gönderilen her isteğin artan sıra numarası (bkz. PavoStateStore, PavoFiscalDeviceAdapter).
            -- Tek satır (id sabit 1) — fingerprint ilk çalıştırmada üretilip KALICI kalır, değişirse
            -- cihaz bu terminali "yeni/bilinmeyen" sanabilir.
            CREATE TABLE IF NOT EXISTS pavo_state (
              id INTEGER PRIMARY KEY CHECK (id = 1),
              fingerprint TEXT NOT NULL,
              last_sequence INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS receipt_templates (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              name TEXT NOT NULL,
              is_active INTEGER NOT NULL DEFAULT 0,
              header_text TEXT NOT NULL DEFAULT '',
              line_format TEXT NOT NULL DEFAULT '',
              footer_text TEXT NOT NULL DEFAULT '',
              updated_at TEXT NOT NULL
            );
            """;
        // IF NOT EXISTS never alters an existing table, so columns added to a CREATE statement
        // later reach existing files only through the migrations below.
        command.ExecuteNonQuery();

        // CREATE TABLE IF NOT EXISTS yalnızca yeni DB'de bu sütunları kapsar; mevcut bir
        // POS DB'si (eski kurulum) için PRAGMA + ALTER yolu (bkz. MigrateAddColumnIfMissing).
        MigrateAddColumnIfMissing(connection, "cached_cashiers", "can_apply_discount", "INTEGER NOT NULL DEFAULT 0");
        MigrateAddColumnIfMissing(connection, "cached_cashiers", "max_discount_percent", "REAL NOT NULL DEFAULT 0");
        MigrateAddColumnIfMissing(connection, "product_barcodes", "is_weight_embedded", "INTEGER NOT NULL DEFAULT 0");

        // These columns are already in the CREATE for terminal_config; the calls only add them to
        // files created before they existed.
        MigrateAddColumnIfMissing(connection, "terminal_config", "warehouse_id", "TEXT");
        MigrateAddColumnIfMissing(connection, "terminal_config", "warehouse_name", "TEXT");
        MigrateAddColumnIfMissing(connection, "terminal_config", "default_partner_id", "TEXT");
        MigrateAddColumnIfMissing(connection, "terminal_config", "default_partner_name", "TEXT");
        MigrateAddColumnIfMissing(connection, "terminal_config", "active", "INTEGER NOT NULL DEFAULT 1");

        // terminal_id does not appear in the CREATE statement, so this call is the only place it
        // is added, on new files as well as old ones.
        MigrateAddColumnIfMissing(connection, "terminal_config", "terminal_id", "TEXT");

        // Likewise, can_switch_partner and can_sell_on_credit exist only through these migrations,
        // not through the CREATE for cached_cashiers.
        MigrateAddColumnIfMissing(connection, "cached_cashiers", "can_switch_partner", "INTEGER NOT NULL DEFAULT 0");
        MigrateAddColumnIfMissing(connection, "cached_cashiers", "can_sell_on_credit", "INTEGER NOT NULL DEFAULT 0");

        // Runs last because it needs receipt_templates to exist.
        SeedDefaultReceiptTemplate(connection);
    }

    /// <summary>
    /// PRAGMA table_info(...) ile kolonun var olup olmadığını denetleyip eksikse ALTER TABLE
    /// ADD COLUMN uygular — her açılışta çalışır, kolon zaten varsa hiçbir şey yapmaz.
    /// </summary>
    private static void MigrateAddColumnIfMissing(SqliteConnection connection, string table, string column, string definition)
    {
        // SQLite does not accept bound parameters for table or column names, so they are
        // interpolated; Initialize passes only fixed literals.
        using var pragma = connection.CreateCommand();
        pragma.CommandText = $"PRAGMA table_info({table})";
        using var reader = pragma.ExecuteReader();
        // Compared case-insensitively because SQLite treats column names case-insensitively, so
        // "Active" would already count as "active".
        while (reader.Read())
        {
            // table_info kolon satırı: (cid, name, type, notnull, dflt_value, pk) — name 1. kolon (indeks 1).
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                // Found: returning here disposes the reader and the command through their using
                // declarations.
                return;
            }
        }
        reader.Close();

        using var migrate = connection.CreateCommand();
        // SQLite requires a non-null default when ADD COLUMN carries NOT NULL, so every NOT NULL
        // definition passed in includes a DEFAULT; existing rows take that default.
        migrate.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        migrate.ExecuteNonQuery();
    }

    /// <summary>
    /// Seeds only into an empty table, so edited templates survive restarts, while deleting every
    /// template makes the default reappear on the next start.
    /// </summary>
    private static void SeedDefaultReceiptTemplate(SqliteConnection connection)
    {
        using var countCommand = connection.CreateCommand();
        countCommand.CommandText = "SELECT COUNT(*) FROM receipt_templates";
        // SQLite returns COUNT(*) as a 64-bit integer, hence the long cast; the ?? guards a null
        // scalar.
        var count = (long)(countCommand.ExecuteScalar() ?? 0L);
        if (count > 0) return;

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO receipt_templates (name, is_active, header_text, line_format, footer_text, updated_at)
            VALUES ('Varsayılan 80mm Fiş', 1, @header, @line, @footer, @now)
            """;
        // Bound as parameters, so the newlines and brace placeholders are stored verbatim instead
        // of being read as SQL.
        command.Parameters.AddWithValue("@header", "{CompanyName}\n{CompanyAddress}\n--------------------------------\nFiş No: {InvoiceNo}\n{DateTime}  Kasiyer: {CashierName}\n--------------------------------");
        command.Parameters.AddWithValue("@line", "{ProductName,-18}{Quantity,6:0.###}x{UnitPrice,8:0.00}={LineTotal,8:0.00}");
        command.Parameters.AddWithValue("@footer", "--------------------------------\nBizi tercih ettiğiniz için teşekkür ederiz.");
        // Same UTC round-trip format as the other updated_at and created_at columns.
        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }
}
