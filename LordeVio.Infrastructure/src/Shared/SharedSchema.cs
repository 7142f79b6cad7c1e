/*
 * Prepares a shared SQLite database for POS use. Ensure first checks that a fixed set of core
 * tables exists, and throws SharedDbException naming any that are missing. It then creates the POS
 * tables if absent and adds POS columns only where they are missing. It also adds a partial unique
 * index on Documents.ExternalId and seeds default rows. Each step checks before it changes
 * anything, so Ensure can run on every start without duplicating data.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace LordeVio.Infrastructure.Shared
{
    /// <summary>Paylaşılan veritabanı hatası.</summary>
    public sealed class SharedDbException : Exception
    {
        /// <summary>
        /// Carries only a message, which Ensure fills with the names of the missing tables.
        /// </summary>
        public SharedDbException(string message) : base(message) { }
    }

    public static class SharedSchema
    {
        /// <summary>
        /// The whole script runs in one Execute call. Its tables reference Warehouses, Parties,
        /// CashAccounts and Products from the core set, which is why the core check comes first.
        /// Because of IF NOT EXISTS, an existing table keeps its columns even if this script
        /// defines more.
        /// </summary>
        private const string PosTables =
            "CREATE TABLE IF NOT EXISTS Cashiers (\r\n" +
            "    Id INTEGER PRIMARY KEY, Name TEXT NOT NULL,\r\n" +
            "    PinHash TEXT, PinSalt TEXT,\r\n" +
            "    Role TEXT NOT NULL DEFAULT 'Kasiyer',\r\n" +
            "    WarehouseId INTEGER REFERENCES Warehouses(Id),\r\n" +
            "    CanApplyDiscount INTEGER NOT NULL DEFAULT 0, MaxDiscountPercent REAL NOT NULL DEFAULT 0,\r\n" +
            "    CanSwitchPartner INTEGER NOT NULL DEFAULT 0, CanSellOnCredit INTEGER NOT NULL DEFAULT 0,\r\n" +
            "    IsActive INTEGER NOT NULL DEFAULT 1, CreatedAt TEXT);\r\n" +
            "\r\n" +
            "CREATE TABLE IF NOT EXISTS Devices (\r\n" +
            "    Id INTEGER PRIMARY KEY, Name TEXT NOT NULL,\r\n" +
            "    DeviceKey TEXT UNIQUE,\r\n" +
            "    ReceiptPrefix TEXT NOT NULL DEFAULT 'POS',\r\n" +
            "    WarehouseId INTEGER NOT NULL DEFAULT 1 REFERENCES Warehouses(Id),\r\n" +
            "    DefaultPartyId INTEGER REFERENCES Parties(Id),\r\n" +
            "    CashAccountId INTEGER REFERENCES CashAccounts(Id),\r\n" +
            "    CardAccountId INTEGER REFERENCES CashAccounts(Id),\r\n" +
            "    FiscalMode TEXT NOT NULL DEFAULT 'none',\r\n" +
            "    PavoSerialNumber TEXT, PavoIpAddress TEXT, PavoPort INTEGER NOT NULL DEFAULT 4567, PavoUseHttp INTEGER NOT NULL DEFAULT 0,\r\n" +
            "    MachineId TEXT, MachineName TEXT, AppVersion TEXT, LastSeen TEXT,\r\n" +
            "    IsActive INTEGER NOT NULL DEFAULT 1, Note TEXT, CreatedAt TEXT);\r\n" +
            "\r\n" +
            "CREATE TABLE IF NOT EXISTS PosShifts (\r\n" +
            "    Id INTEGER PRIMARY KEY, Id2 TEXT NOT NULL UNIQUE,\r\n" +
            "    DeviceId INTEGER REFERENCES Devices(Id), CashierId INTEGER, CashierName TEXT,\r\n" +
            "    OpenedAt TEXT NOT NULL, OpeningCash REAL NOT NULL DEFAULT 0,\r\n" +
            "    ClosedAt TEXT, ClosingCashCounted REAL, ClosingCashExpected REAL,\r\n" +
            "    Status TEXT NOT NULL DEFAULT 'OPEN',\r\n" +
            "    ReportJson TEXT);\r\n" +
            "\r\n" +
            "CREATE TABLE IF NOT EXISTS PosQuickLayouts (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);\r\n" +
            "CREATE TABLE IF NOT EXISTS PosQuickGroups (\r\n" +
            "    Id INTEGER PRIMARY KEY, LayoutId INTEGER REFERENCES PosQuickLayouts(Id) ON DELETE CASCADE,\r\n" +
            "    Name TEXT NOT NULL, SortOrder INTEGER NOT NULL DEFAULT 0);\r\n" +
            "CREATE TABLE IF NOT EXISTS PosQuickItems (\r\n" +
            "    Id INTEGER PRIMARY KEY, GroupId INTEGER NOT NULL REFERENCES PosQuickGroups(Id) ON DELETE CASCADE,\r\n" +
            "    ProductId INTEGER NOT NULL REFERENCES Products(Id) ON DELETE CASCADE,\r\n" +
            "    Label TEXT, Color TEXT, Display TEXT, Image BLOB, SortOrder INTEGER NOT NULL DEFAULT 0);";

        // Paylaşılan tablolar LanvelixKasa tarafından oluşturulmuş olmalı; eksikse hata verilir.
        private static readonly string[] CoreTables =
        {
            "Settings", "Units", "Warehouses", "Categories", "Products", "ProductBarcodes", "Parties",
            "Documents", "DocumentLines", "StockMoves", "CashAccounts", "CashMoves"
        };
        /// <summary>Etkin bir demo cihaz kaydı var mı? Hata olursa false döner.</summary>
        public static bool HasDemoDevice(SharedDb db)
        {
            // Counts active rows whose DeviceKey is 'demo' on a connection of its own. Any error,
            // including a missing Devices table, gives false.
            try { using var cn = db.Open(); return cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Devices WHERE DeviceKey='demo' AND IsActive=1") > 0; }
            catch { return false; }
        }

        /// <summary>Paylaşılan veritabanını POS tabloları, eklenen kolonlar ve varsayılan kayıtlarla hazırlar.</summary>
        public static void Ensure(SharedDb db)
        {
            // The connection is disposed when Ensure returns or throws.
            using var cn = db.Open();
            Ensure(cn);
        }

        public static void Ensure(SqliteConnection cn)
        {
            // Names are compared ignoring case, matching SQLite's case-insensitive table names.
            var existing = cn.Query<string>("SELECT name FROM sqlite_master WHERE type='table'").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var missing = CoreTables.Where(t => !existing.Contains(t)).ToList();
            // The method throws before any change, so a database missing core tables is left
            // untouched.
            if (missing.Count > 0) throw new SharedDbException($"Bu veritabanı LanvelixKasa tarafından oluşturulmamış (eksik tablolar: {string.Join(", ", missing)}).\nÖnce LanvelixKasa programını bu veritabanıyla açın ya da lordevio.ini içindeki yolu düzeltin.");

            // POS'a özel tablolar.
            cn.Execute(PosTables);

            // Mevcut tablolara eklenen POS kolonları.
            AddColumn(cn, "Documents", "PosDeviceId", "INTEGER");
            AddColumn(cn, "Documents", "PosCashierId", "INTEGER");
            AddColumn(cn, "Documents", "PosShiftId2", "TEXT");
            AddColumn(cn, "Documents", "ExternalId", "TEXT");
            // SQLite rejects ADD COLUMN with NOT NULL unless a non-null default is given, which is
            // why the default of 0 is part of the definition.
            AddColumn(cn, "Products", "PosQuick", "INTEGER NOT NULL DEFAULT 0");
            AddColumn(cn, "Devices", "QuickLayoutId", "INTEGER");
            // This covers a PosQuickGroups table that already existed without LayoutId, since the
            // create script leaves existing tables unchanged.
            AddColumn(cn, "PosQuickGroups", "LayoutId", "INTEGER");
            // The partial index enforces uniqueness only among non-null ExternalId values, so
            // documents without one are unaffected.
            cn.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_Documents_ExternalId ON Documents(ExternalId) WHERE ExternalId IS NOT NULL;");
            Seed(cn);
        }

        private static void Seed(SqliteConnection cn)
        {
            // The setting counts as valid only if it parses as a long and a party with that Id
            // exists. A missing setting, a non-numeric value or a dangling id all cause a re-seed.
            var walkInValid = long.TryParse(cn.ExecuteScalar<string>("SELECT Value FROM Settings WHERE Key='Pos.WalkInPartyId'"), out var walkInId)
                && cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Parties WHERE Id=@walkInId", new { walkInId }) > 0;

            if (!walkInValid)
            {
                // BEGIN IMMEDIATE takes the write lock at once, so the lookup and insert below
                // cannot interleave with another writer on the same file.
                cn.Execute("BEGIN IMMEDIATE");
                try
                {
                    // An existing 'PERAKENDE' party with the lowest Id is reused before a new one
                    // is inserted.
                    var partyId = cn.ExecuteScalar<long?>("SELECT Id FROM Parties WHERE Code='PERAKENDE' ORDER BY Id LIMIT 1");
                    if (partyId == null)
                    {
                        // The insert and last_insert_rowid run in one command, and ExecuteScalar
                        // returns the new row's id.
                        partyId = cn.ExecuteScalar<long>(
                            "INSERT INTO Parties(Kind, Code, Title, IsActive, CreatedAt) VALUES (0, 'PERAKENDE', 'Perakende Müşteri', 1, @now);\r\n" +
                            "SELECT last_insert_rowid();",
                            new { now = SharedDb.FormatDate(DateTime.Now) });
                    }
                    SetSetting(cn, "Pos.WalkInPartyId", partyId.Value.ToString());
                    cn.Execute("COMMIT");
                }
                catch
                {
                    // Rollback errors are ignored so that the original exception is the one
                    // rethrown.
                    try { cn.Execute("ROLLBACK"); }
                    catch { }
                    throw;
                }
            }

            // Inserts the supplier party only when no party has that code; this runs outside the
            // transaction.
            cn.Execute(
                "INSERT INTO Parties(Kind, Code, Title, IsActive, CreatedAt)\r\n" +
                "SELECT 1, 'TEDARIKCI', 'Tedarikçi', 1, @now\r\n" +
                "WHERE NOT EXISTS (SELECT 1 FROM Parties WHERE Code='TEDARIKCI')",
                new { now = SharedDb.FormatDate(DateTime.Now) });

            // INSERT OR IGNORE adds only keys that are absent, so values already stored are kept.
            cn.Execute(
                "INSERT OR IGNORE INTO Settings(Key, Value) VALUES ('Pos.AllowZeroPriceSale', '0');\r\n" +
                "INSERT OR IGNORE INTO Settings(Key, Value) VALUES ('Pos.RequireApprovalForZeroPrice', '1');\r\n" +
                "INSERT OR IGNORE INTO Settings(Key, Value) VALUES ('Pos.RequirePriceForUnpricedProducts', '0');");
        }

        /// <summary>
        /// An upsert: the ON CONFLICT(Key) target needs a unique constraint on Settings.Key, and an
        /// existing value is overwritten.
        /// </summary>
        internal static void SetSetting(SqliteConnection cn, string key, string value) =>
            cn.Execute("INSERT INTO Settings(Key, Value) VALUES (@key, @value) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value", new { key, value });
        public static bool HasColumn(SqliteConnection cn, string table, string column) =>
            cn.Query<string>("SELECT name FROM pragma_table_info(@table)", new { table }).Any(n => string.Equals(n, column, StringComparison.OrdinalIgnoreCase));
        private static void AddColumn(SqliteConnection cn, string table, string column, string definition)
        {
            // Table and column are inserted into the SQL text directly because identifiers cannot
            // be bound as parameters; every caller in this class passes constants.
            if (!HasColumn(cn, table, column)) cn.Execute($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        }
    }
}
