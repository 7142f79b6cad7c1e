// Stand-in for the back-office program (the one that owns the shared SQLite database the terminal
// works against). It makes the core tables with only the columns SharedSchema and
// SharedDbKernelClient use, runs the terminal's own SharedSchema.Ensure, then adds demo rows.
using Dapper;
using LordeVio.Infrastructure.Shared;
using Microsoft.Data.Sqlite;

namespace LordeVio.Stubs;

public static class BackOfficeDemoDb
{
    public const long WarehouseId = 1;
    public const string WarehouseName = "Merkez Depo";
    public const long PieceUnitId = 1, KgUnitId = 2;
    public const long DrinksCategoryId = 1, FoodCategoryId = 2;

    // Products and their barcodes.
    public const long VatIncludedProductId = 1, VatExcludedProductId = 2, ZeroPriceProductId = 3, WeighedProductId = 4, TurkishProductId = 5;
    public const string VatIncludedBarcode = "8690000000011", VatExcludedBarcode = "8690000000028", ZeroPriceBarcode = "8690000000035", TurkishBarcode = "8690000000042";
    /// <summary>5-digit code of the weighed product, as printed inside a 20-29 scale label.</summary>
    public const string ScaleCode = "12345";
    public const string TurkishProductName = "Acılı Çiğ Köfte Şiş Dürüm";

    /// <summary>The walk-in party SharedSchema.Ensure adds first to the empty Parties table.</summary>
    public const long WalkInPartyId = 1;
    public const long CreditPartyId = 10;
    public const string CreditPartyTitle = "Yılmaz Market";
    public const long CashAccountId = 1, CardAccountId = 2;

    public const long DemoDeviceId = 1, SecondDeviceId = 2;
    public const string DemoDeviceKey = "demo", DemoDeviceName = "Kasa 1";
    /// <summary>Key of the "id.secret" form SettingsViewModel.ConnectDeviceAsync asks for.</summary>
    public const string SecondDeviceKey = "2.k2-gizli-anahtar", SecondDeviceName = "Kasa 2";

    public const long ManagerId = 1, CashierId = 2;
    public const string ManagerName = "Ayşe Yönetici", CashierName = "Mehmet Kasiyer";
    public const string ManagerPin = "1234", CashierPin = "5678";
    public const decimal ManagerMaxDiscount = 20m;

    private const string CoreTables =
        """
        CREATE TABLE Settings (Key TEXT NOT NULL PRIMARY KEY, Value TEXT);
        CREATE TABLE Units (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, UblCode TEXT);
        CREATE TABLE Warehouses (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, IsDefault INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE Categories (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
        CREATE TABLE Products (Id INTEGER PRIMARY KEY, Code TEXT, Name TEXT NOT NULL, UnitId INTEGER NOT NULL REFERENCES Units(Id),
            VatRate REAL NOT NULL DEFAULT 0, CategoryId INTEGER REFERENCES Categories(Id), SalePrice REAL NOT NULL DEFAULT 0,
            PriceIncludesVat INTEGER NOT NULL DEFAULT 1, IsActive INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE ProductBarcodes (Id INTEGER PRIMARY KEY, ProductId INTEGER NOT NULL REFERENCES Products(Id) ON DELETE CASCADE, Barcode TEXT NOT NULL UNIQUE);
        CREATE TABLE ProductImages (Id INTEGER PRIMARY KEY, ProductId INTEGER NOT NULL REFERENCES Products(Id) ON DELETE CASCADE,
            Data BLOB NOT NULL, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE Parties (Id INTEGER PRIMARY KEY, Kind INTEGER NOT NULL DEFAULT 0, Code TEXT, Title TEXT NOT NULL, Phone TEXT, TaxNo TEXT,
            IsActive INTEGER NOT NULL DEFAULT 1, CreatedAt TEXT);
        CREATE TABLE Documents (Id INTEGER PRIMARY KEY, DocType INTEGER NOT NULL, No TEXT, Date TEXT NOT NULL, PartyId INTEGER REFERENCES Parties(Id),
            WarehouseId INTEGER REFERENCES Warehouses(Id), Currency TEXT NOT NULL DEFAULT 'TRY', ExchangeRate REAL NOT NULL DEFAULT 1,
            AffectsStock INTEGER NOT NULL DEFAULT 0, Note TEXT, SubTotal REAL NOT NULL DEFAULT 0, DiscountTotal REAL NOT NULL DEFAULT 0,
            VatTotal REAL NOT NULL DEFAULT 0, GrandTotal REAL NOT NULL DEFAULT 0, CreatedAt TEXT);
        CREATE TABLE DocumentLines (Id INTEGER PRIMARY KEY, DocumentId INTEGER NOT NULL REFERENCES Documents(Id) ON DELETE CASCADE,
            ProductId INTEGER REFERENCES Products(Id), Description TEXT, Quantity REAL NOT NULL, UnitId INTEGER REFERENCES Units(Id),
            UnitPrice REAL NOT NULL, DiscountRate REAL NOT NULL DEFAULT 0, VatRate REAL NOT NULL DEFAULT 0,
            NetAmount REAL NOT NULL, VatAmount REAL NOT NULL, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE StockMoves (Id INTEGER PRIMARY KEY, DocumentId INTEGER REFERENCES Documents(Id) ON DELETE CASCADE,
            ProductId INTEGER NOT NULL REFERENCES Products(Id), WarehouseId INTEGER NOT NULL REFERENCES Warehouses(Id), Qty REAL NOT NULL);
        CREATE TABLE CashAccounts (Id INTEGER PRIMARY KEY, Type INTEGER NOT NULL DEFAULT 0, IsActive INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE CashMoves (Id INTEGER PRIMARY KEY, AccountId INTEGER NOT NULL REFERENCES CashAccounts(Id), Date TEXT NOT NULL,
            Kind INTEGER NOT NULL DEFAULT 0, Direction INTEGER NOT NULL, Amount REAL NOT NULL, PartyId INTEGER REFERENCES Parties(Id),
            Description TEXT, DocNo TEXT, SerialNo TEXT, CreatedAt TEXT);
        """;

    /// <summary>Makes a new database at <paramref name="path"/> (an existing file is replaced).</summary>
    public static void Create(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.Delete(path);
        using (var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            cn.Open();
            cn.Execute(CoreTables);
        }

        var db = new SharedDb(path);
        SharedSchema.Ensure(db);
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        var now = SharedDb.FormatDate(DateTime.Now);
        c.Execute("INSERT INTO Warehouses(Id, Name, IsDefault) VALUES (@WarehouseId, @WarehouseName, 1)", new { WarehouseId, WarehouseName }, tx);
        c.Execute("INSERT INTO Units(Id, Name, UblCode) VALUES (@Id, @Name, @Ubl)",
            new[] { new { Id = PieceUnitId, Name = "Adet", Ubl = "C62" }, new { Id = KgUnitId, Name = "Kilogram", Ubl = "KGM" } }, tx);
        c.Execute("INSERT INTO Categories(Id, Name) VALUES (@Id, @Name)",
            new[] { new { Id = DrinksCategoryId, Name = "İçecek" }, new { Id = FoodCategoryId, Name = "Gıda" } }, tx);
        c.Execute(
            "INSERT INTO Products(Id, Code, Name, UnitId, VatRate, CategoryId, SalePrice, PriceIncludesVat) VALUES (@Id, @Code, @Name, @Unit, @Vat, @Cat, @Price, @Incl)",
            new[]
            {
                new { Id = VatIncludedProductId, Code = "P001", Name = "Su 0,5 L", Unit = PieceUnitId, Vat = 20.0, Cat = DrinksCategoryId, Price = 12.0, Incl = 1 },
                new { Id = VatExcludedProductId, Code = "P002", Name = "Kola 1 L", Unit = PieceUnitId, Vat = 20.0, Cat = DrinksCategoryId, Price = 40.0, Incl = 0 },
                new { Id = ZeroPriceProductId, Code = "P003", Name = "Poşet", Unit = PieceUnitId, Vat = 20.0, Cat = FoodCategoryId, Price = 0.0, Incl = 1 },
                new { Id = WeighedProductId, Code = "P004", Name = "Domates", Unit = KgUnitId, Vat = 1.0, Cat = FoodCategoryId, Price = 30.3, Incl = 1 },
                new { Id = TurkishProductId, Code = "P005", Name = TurkishProductName, Unit = PieceUnitId, Vat = 10.0, Cat = FoodCategoryId, Price = 110.0, Incl = 1 },
            }, tx);
        c.Execute("INSERT INTO ProductBarcodes(ProductId, Barcode) VALUES (@Id, @Barcode)",
            new[]
            {
                new { Id = VatIncludedProductId, Barcode = VatIncludedBarcode }, new { Id = VatExcludedProductId, Barcode = VatExcludedBarcode },
                new { Id = ZeroPriceProductId, Barcode = ZeroPriceBarcode }, new { Id = WeighedProductId, Barcode = ScaleCode },
                new { Id = TurkishProductId, Barcode = TurkishBarcode },
            }, tx);
        c.Execute("INSERT INTO Parties(Id, Kind, Code, Title, Phone, TaxNo, CreatedAt) VALUES (@CreditPartyId, 0, 'C001', @CreditPartyTitle, '05321234567', '1234567890', @now)",
            new { CreditPartyId, CreditPartyTitle, now }, tx);
        // Type 0 is a cash till, type 2 a card (POS) account.
        c.Execute("INSERT INTO CashAccounts(Id, Type) VALUES (@CashAccountId, 0), (@CardAccountId, 2)", new { CashAccountId, CardAccountId }, tx);
        c.Execute(
            "INSERT INTO Devices(Id, Name, DeviceKey, ReceiptPrefix, WarehouseId, CashAccountId, CardAccountId, CreatedAt) VALUES (@Id, @Name, @Key, @Prefix, @WarehouseId, @CashAccountId, @CardAccountId, @now)",
            new[]
            {
                new { Id = DemoDeviceId, Name = DemoDeviceName, Key = DemoDeviceKey, Prefix = "KS1", WarehouseId, CashAccountId, CardAccountId, now },
                new { Id = SecondDeviceId, Name = SecondDeviceName, Key = SecondDeviceKey, Prefix = "KS2", WarehouseId, CashAccountId, CardAccountId, now },
            }, tx);
        c.Execute(
            "INSERT INTO Cashiers(Id, Name, PinHash, PinSalt, Role, WarehouseId, CanApplyDiscount, MaxDiscountPercent, CanSwitchPartner, CanSellOnCredit, CreatedAt)\n" +
            "VALUES (@Id, @Name, @Hash, @Salt, @Role, @WarehouseId, @Rights, @Max, @Rights, @Rights, @now)",
            new[]
            {
                new { Id = ManagerId, Name = ManagerName, Hash = SharedDbKernelClient.HashPin("tuz-1", ManagerPin), Salt = "tuz-1", Role = "Yönetici", WarehouseId, Rights = 1, Max = (double)ManagerMaxDiscount, now },
                new { Id = CashierId, Name = CashierName, Hash = SharedDbKernelClient.HashPin("tuz-2", CashierPin), Salt = "tuz-2", Role = "Kasiyer", WarehouseId, Rights = 0, Max = 0.0, now },
            }, tx);
        tx.Commit();
    }
}
