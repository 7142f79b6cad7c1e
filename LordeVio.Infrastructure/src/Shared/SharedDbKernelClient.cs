/*
 * Serves the terminal's kernel API calls by reading and writing a shared SQLite database through
 * Dapper instead of sending HTTP requests. Each call opens its own connection inside Task.Run,
 * resolves the device through RequireDevice where the device matters, and maps rows into the DTOs
 * the terminal expects. Sales, credit collections and shifts are written through SendAsync or
 * PostCreditCollectionAsync, inside a transaction or a single upsert, and a client-supplied id2
 * makes a repeated sale or collection fail with 409 and a repeated shift call update the same row.
 * The device id found at login or on first use is cached in _deviceId and reused until a lookup
 * fails. Sale payments and later collections are both written as CashMoves carrying the receipt
 * number, and OpenSales uses that link to work out what is still unpaid.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LordeVio.Core.Abstractions;
using LordeVio.Core.Domain;
using LordeVio.Licensing;
using Dapper;
using Microsoft.Data.Sqlite;

namespace LordeVio.Infrastructure.Shared;

/// <summary>
/// "Ağ Yok" veritabanı modu için <see cref="IKernelApiClient"/> — HTTP isteği atmak yerine
/// BelvoRo'nın paylaşımlı SQLite dosyasına (<see cref="SharedDb"/>) doğrudan okuyup
/// yazar. <see cref="IKernelApiClient.SendAsync"/>'in POST ucu satış ve vardiya kayıtlarını
/// aynı paylaşımlı şemaya yazar.
/// </summary>
public sealed class SharedDbKernelClient : IKernelApiClient
{
    /// <summary>
    /// Source of connections; every public call opens and disposes its own connection instead of
    /// holding one across calls.
    /// </summary>
    private readonly SharedDb _db;
    /// <summary>
    /// Supplies the stored device key when no ini key is available, and the weighed unit codes used
    /// by GetItemsAsync.
    /// </summary>
    private readonly ISettingsStore _settingsStore;
    /// <summary>
    /// Optional device-key callback; when it returns non-blank text, that text takes priority in
    /// both DeviceLoginAsync and ResolveDeviceKey.
    /// </summary>
    private readonly Func<string>? _iniDeviceKey;

    /// <summary>Perakende satış belgesinin türü (Documents.DocType).</summary>
    private const int DocTypePerakendeSatis = 20;

    /// <summary>Son çözümlenen cihazın kimliği (önbellek).</summary>
    private long? _deviceId;

    /// <summary>
    /// Only stores the dependencies; the device is resolved later, by the first login or the first
    /// RequireDevice call.
    /// </summary>
    public SharedDbKernelClient(SharedDb db, ISettingsStore settingsStore, Func<string>? iniDeviceKey = null)
    {
        _db = db;
        _settingsStore = settingsStore;
        _iniDeviceKey = iniDeviceKey;
    }

    /// <summary>Cihaz anahtarı önce ini kaynağından, o boşsa ayarlardan okunur.</summary>
    private string ResolveDeviceKey()
    {
        // The callback runs on every resolution, so a changed ini value is picked up without
        // recreating the client; a blank ini value falls through to the settings store, and either
        // source is trimmed.
        var ini = _iniDeviceKey?.Invoke();
        return string.IsNullOrWhiteSpace(ini)
            ? _settingsStore.Load().DeviceKey.Trim()
            : ini.Trim();
    }

    /// <summary>
    /// Falls back to this assembly when there is no entry assembly, and to an empty string when no
    /// version is set; the value is written to Devices.AppVersion at login.
    /// </summary>
    private static string AppVersion =>
        (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(SharedDbKernelClient).Assembly)
            .GetName().Version?.ToString() ?? "";

    /// <summary>
    /// "Ağ Yok" modu — cihaz anahtarı Devices tablosunda aranır; bulunamazsa 401,
    /// cihaz pasifse 403 döner. Başarılı girişte cihazın makine bilgileri güncellenir.
    /// </summary>
    public Task<DeviceLoginResult> DeviceLoginAsync(string deviceKey, CancellationToken ct = default) => Task.Run(() =>
    {
        // A non-blank ini key overrides the deviceKey argument, so the argument is used only when
        // no ini key exists; a null argument counts as empty.
        var ini = _iniDeviceKey?.Invoke();
        var keyIn = string.IsNullOrWhiteSpace(ini) ? (deviceKey ?? "") : ini;
        var trimmed = keyIn.Trim();
        // An empty key after trimming is rejected before any connection is opened.
        if (trimmed.Length == 0)
            throw new KernelApiException(401, "INVALID_DEVICE_KEY", "Cihaz anahtarı girilmemiş.");

        using var cn = _db.Open();
        var device = cn.QueryFirstOrDefault<DeviceRow>(
            "SELECT * FROM Devices WHERE DeviceKey=@key", new { key = trimmed });
        if (device is null)
            throw new KernelApiException(401, "INVALID_DEVICE_KEY",
                "Cihaz anahtarı geçersiz — BelvoRo > Cihazlar ekranındaki anahtarı kontrol edin.");
        // An inactive device clears the cache and answers 403 here, while RequireDevice reports
        // the same state as 401.
        if (device.IsActive == 0)
        {
            _deviceId = null;
            throw new KernelApiException(403, "DEVICE_KEY_REVOKED",
                $"\"{device.Name}\" cihazı BelvoRo'da pasif yapılmış.");
        }

        // Each successful login stamps the row with this machine's id, name, app version and the
        // current local time in SharedDb's date format, replacing the previous values.
        cn.Execute(
            "UPDATE Devices SET MachineId=@mid, MachineName=@mn, AppVersion=@ver, LastSeen=@now WHERE Id=@Id",
            new { mid = LordeVioLicense.MachineId, mn = Environment.MachineName, ver = AppVersion,
                  now = SharedDb.FormatDate(DateTime.Now), device.Id });

        // Caching the id lets RequireDevice find the device by primary key on later calls. The
        // token is 'local:' plus the row id, e.g. 'local:7' for device 7.
        _deviceId = device.Id;
        return new DeviceLoginResult($"local:{device.Id}", device.Name);
    }, ct);

    /// <summary>Önbellekteki <c>_deviceId</c> ile cihaz okunur; bulunamazsa cihaz anahtarından
    /// yeniden çözümlenir. Hâlâ bulunamazsa ya da pasifse 401.</summary>
    private DeviceRow RequireDevice(SqliteConnection cn)
    {
        // Lookup order: the cached id first, then the key from ResolveDeviceKey. When the cached
        // row has been deleted, resolution falls back to the key, so a device re-created with the
        // same key is found again.
        DeviceRow? device = null;
        if (_deviceId is { } cached)
            device = cn.QueryFirstOrDefault<DeviceRow>("SELECT * FROM Devices WHERE Id=@id", new { id = cached });
        if (device is null)
        {
            var key = ResolveDeviceKey();
            if (key.Length > 0)
                device = cn.QueryFirstOrDefault<DeviceRow>("SELECT * FROM Devices WHERE DeviceKey=@key", new { key });
        }
        if (device is null)
        {
            // Both failure paths clear the cache, so the next call starts again from the key
            // instead of reusing a stale id.
            _deviceId = null;
            throw new KernelApiException(401, "UNAUTHORIZED",
                "Bu terminal BelvoRo'da tanımlı bir cihaza bağlı değil — cihaz anahtarını kontrol edin.");
        }
        if (device.IsActive == 0)
        {
            _deviceId = null;
            throw new KernelApiException(401, "UNAUTHORIZED",
                $"\"{device.Name}\" cihazı BelvoRo'da pasif yapılmış.");
        }
        // Refreshing the cache here records the id that was found through the key when the cached
        // id no longer matched a row.
        _deviceId = device.Id;
        return device;
    }

    /// <summary>Bu cihaza çözümlenen Devices satırından terminal ayarları. Cihaz çözümlenemiyorsa
    /// ya da pasifse null döndürülür.</summary>
    public Task<PosTerminalConfigDto?> GetMyTerminalAsync(CancellationToken ct) => Task.Run(() =>
    {
        using var cn = _db.Open();
        DeviceRow device;
        // A missing or inactive device is not an error for this call; the caller receives null
        // instead of the exception.
        try { device = RequireDevice(cn); }
        catch (KernelApiException) { return (PosTerminalConfigDto?)null; }

        var warehouseName = cn.ExecuteScalar<string?>(
            "SELECT Name FROM Warehouses WHERE Id=@WarehouseId", new { device.WarehouseId });
        // The party title is looked up only when the device has a default party.
        var partyTitle = device.DefaultPartyId is { } pid
            ? cn.ExecuteScalar<string?>("SELECT Title FROM Parties WHERE Id=@pid", new { pid })
            : null;

        // Null text columns get fixed defaults: prefix 'POS', fiscal mode 'none', and an empty
        // serial number and address. The default party id is sent only when its title was found,
        // so a DefaultPartyId that points to no row gives no party at all.
        return new PosTerminalConfigDto(
            device.Name, device.ReceiptPrefix ?? "POS", device.FiscalMode ?? "none",
            device.PavoSerialNumber ?? "", device.PavoIpAddress ?? "",
            device.PavoUseHttp != 0, (int)device.PavoPort,
            device.WarehouseId.ToString(CultureInfo.InvariantCulture),
            warehouseName,
            partyTitle is null ? null : device.DefaultPartyId!.Value.ToString(CultureInfo.InvariantCulture),
            partyTitle,
            device.Id.ToString(CultureInfo.InvariantCulture));
    }, ct);

    public Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken ct) => Task.Run<IReadOnlyList<WarehouseDto>>(() =>
    {
        using var cn = _db.Open();
        // The default warehouse comes first, then the rest by name; ids are sent as
        // invariant-culture strings.
        return [.. cn.Query<(long Id, string Name)>(
            "SELECT Id, Name FROM Warehouses ORDER BY IsDefault DESC, Name")
            .Select(w => new WarehouseDto(w.Id.ToString(CultureInfo.InvariantCulture), w.Name))];
    }, ct);

    /// <summary>
    /// Only 'Yönetici', after trimming and ignoring case, maps to 'manager'; every other value,
    /// including null or empty, becomes 'cashier'.
    /// </summary>
    public static string MapRole(string? role) =>
        string.Equals(role?.Trim(), "Yönetici", StringComparison.OrdinalIgnoreCase) ? "manager" : "cashier";

    /// <summary>"Ağ Yok" modu — yerelde çalışırken kasiyer listesi paylaşılan SQLite'tan
    /// (Cashiers) okunur. Rol terimleri Terminal istemcisinin beklediği biçime
    /// (<see cref="MapRole"/>) çevrilir.</summary>
    public Task<IReadOnlyList<CashierDto>> GetCashiersAsync(string warehouseId, CancellationToken ct = default) => Task.Run<IReadOnlyList<CashierDto>>(() =>
    {
        using var cn = _db.Open();
        // An unparsable warehouseId leaves wh at 0, so the filter then matches only cashiers with
        // no warehouse or with warehouse 0. The warehouseId string is copied into each assignment
        // unchanged.
        long.TryParse(warehouseId, out var wh);
        var rows = cn.Query<CashierRow>(
            "SELECT * FROM Cashiers WHERE IsActive=1 AND (WarehouseId IS NULL OR WarehouseId=@wh) ORDER BY Name", new { wh });
        // Integer flag columns become booleans by a non-zero test, and each cashier gets exactly
        // one assignment that carries the mapped role.
        return [.. rows.Select(c => new CashierDto(
            c.Id.ToString(CultureInfo.InvariantCulture),
            c.Name,
            [new CashierAssignmentDto(warehouseId, MapRole(c.Role))],
            c.CanApplyDiscount != 0,
            (decimal)c.MaxDiscountPercent,
            c.CanSwitchPartner != 0,
            c.CanSellOnCredit != 0))];
    }, ct);

    /// <summary>BelvoRo'nın PIN için ürettiği aynı hash formatı — SHA256(salt ":" pin), hex.</summary>
    public static string HashPin(string salt, string pin) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + pin)));

    /// <summary>"Ağ Yok" modu — PIN <c>PinHash</c> = SHA256(<c>PinSalt</c> ":" pin)
    /// olarak BelvoRo tarafından yazılıyor; burada okunup karşılaştırılıyor.</summary>
    public Task<CashierAuthResult> VerifyCashierPinAsync(string cashierId, string pin, string warehouseId, CancellationToken ct = default)
        => Task.Run(() =>
        {
            // A non-numeric id is reported as not found, not as a validation error.
            if (!long.TryParse(cashierId, out var id))
                throw new KernelApiException(404, "CASHIER_NOT_FOUND", "Kasiyer bulunamadı.");
            using var cn = _db.Open();
            // The row is read without any warehouse filter, so the explicit check below decides
            // whether the cashier may work in this warehouse.
            var c = cn.QueryFirstOrDefault<CashierRow>("SELECT * FROM Cashiers WHERE Id=@id", new { id });
            if (c is null || c.IsActive == 0) throw new KernelApiException(404, "CASHIER_NOT_FOUND", "Kasiyer bulunamadı veya pasif.");
            // The warehouse restriction applies only when the cashier has a warehouse and the
            // requested id parses; an unparsable warehouseId skips the check.
            if (c.WarehouseId is { } cashierWarehouseId && long.TryParse(warehouseId, out var requestedWarehouseId) && cashierWarehouseId != requestedWarehouseId)
                throw new KernelApiException(403, "WAREHOUSE_FORBIDDEN", "Bu kasiyer bu depoda çalışmaya yetkili değil.");
            // A cashier who lacks either the hash or the salt cannot log in by PIN at all.
            if (string.IsNullOrEmpty(c.PinHash) || string.IsNullOrEmpty(c.PinSalt))
                throw new KernelApiException(400, "PIN_NOT_SET", "Bu kasiyer için BelvoRo'da PIN tanımlanmamış.");

            // Example: salt 'ab' and pin '1234' hash the UTF-8 text 'ab:1234'. Convert.ToHexString
            // yields 64 upper-case hex characters, which is why the stored hash is upper-cased
            // before the comparison.
            var computed = HashPin(c.PinSalt!, pin);
            // FixedTimeEquals compares every byte instead of stopping at the first difference, and
            // returns false on a length mismatch, so a malformed stored hash ends as INVALID_PIN.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(c.PinHash!.ToUpperInvariant())))
                throw new KernelApiException(401, "INVALID_PIN", "PIN hatalı.");

            // The permission fields are built the same way as in GetCashiersAsync, so a verified
            // cashier carries the same limits the list showed.
            return new CashierAuthResult(
                c.Id.ToString(CultureInfo.InvariantCulture),
                c.Name,
                MapRole(c.Role),
                c.CanApplyDiscount != 0,
                (decimal)c.MaxDiscountPercent,
                c.CanSwitchPartner != 0,
                c.CanSellOnCredit != 0);
        }, ct);

    /// <summary>KDV dahil fiyatı KDV hariç fiyata çevirir; hariç fiyat aynen kalır.</summary>
    public static decimal ToNetPrice(decimal salePrice, decimal vatRate, bool priceIncludesVat) =>
        priceIncludesVat ? Math.Round(salePrice / (1m + vatRate / 100m), 6, MidpointRounding.AwayFromZero) : salePrice;

    public Task<IReadOnlyList<KernelProductDto>> GetItemsAsync(string? search, CancellationToken ct) => Task.Run<IReadOnlyList<KernelProductDto>>(() =>
    {
        // Weighed unit codes are matched ignoring case and read once per call, not once per
        // product.
        var weighedCodes = new HashSet<string>(_settingsStore.Load().WeighedUnitCodes, StringComparer.OrdinalIgnoreCase);

        using var cn = _db.Open();
        // Arama ürün adı, kodu ve ürünün bütün barkodları üzerinde yapılır.
        var rows = cn.Query<ProductRow>(
                "SELECT p.Id, p.Code, p.Name, p.UnitId, u.UblCode AS UnitCode, u.Name AS UnitName, p.VatRate,\n" +
                "       p.CategoryId, c.Name AS CategoryName, p.SalePrice, p.PriceIncludesVat\n" +
                "FROM Products p\n" +
                "LEFT JOIN Units u ON u.Id = p.UnitId\n" +
                "LEFT JOIN Categories c ON c.Id = p.CategoryId\n" +
                "WHERE p.IsActive = 1\n" +
                "  AND (@s IS NULL OR p.Name LIKE @s OR p.Code LIKE @s\n" +
                "       OR EXISTS (SELECT 1 FROM ProductBarcodes b WHERE b.ProductId=p.Id AND b.Barcode LIKE @s))\n" +
                "ORDER BY p.Name",
                new { s = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%" }).ToList();

        // Her ürün için tüm barkodlar — ilki birincil; ürün kodu da barkod olarak eklenir.
        var allBarcodes = cn.Query<(long ProductId, string Barcode)>(
            "SELECT ProductId, Barcode FROM ProductBarcodes ORDER BY ProductId, Id")
            .GroupBy(b => b.ProductId).ToDictionary(g => g.Key, g => g.Select(b => b.Barcode).ToList());

        // The barcode map covers every product, not only the search matches, and is indexed by
        // product id. One DTO is produced for each matching product, even one without barcodes.
        var list = new List<KernelProductDto>(rows.Count);
        foreach (var r in rows)
        {
            var unit = r.UnitCode ?? "";
            // A missing unit gives an empty code; a product counts as weighed only when its unit
            // code is in the configured set.
            var weighed = weighedCodes.Contains(unit);
            var vat = (decimal)r.VatRate;
            var barcodes = new List<ProductBarcode>();
            var codes = allBarcodes.TryGetValue(r.Id, out var ab) ? ab : [];
            // Barcodes keep their row order, so the one with the lowest ProductBarcodes.Id is
            // primary. A barcode is flagged weight-embedded only for a weighed product and only
            // when it is exactly five ASCII digits: '20451' qualifies, '204510' and '2045A' do
            // not.
            for (var i = 0; i < codes.Count; i++)
                barcodes.Add(new ProductBarcode
                {
                    Barcode = codes[i], ProductId = r.Id.ToString(CultureInfo.InvariantCulture),
                    UnitId = r.UnitId.ToString(CultureInfo.InvariantCulture), IsPrimary = i == 0,
                    IsWeightEmbedded = weighed && IsShortWeightCode(codes[i]),
                });
            // The product code is added as an extra barcode unless it already appears in the list;
            // it becomes primary only when the product has no other barcode.
            if (!string.IsNullOrWhiteSpace(r.Code) && !codes.Contains(r.Code))
                barcodes.Add(new ProductBarcode
                {
                    Barcode = r.Code!.Trim(), ProductId = r.Id.ToString(CultureInfo.InvariantCulture),
                    UnitId = r.UnitId.ToString(CultureInfo.InvariantCulture), IsPrimary = barcodes.Count == 0,
                    IsWeightEmbedded = weighed && IsShortWeightCode(r.Code!.Trim()),
                });

            // VAT is sent both as text in the '0.##' format (18 becomes '18', 8.5 stays '8.5') and
            // as a number. The price goes through ToNetPrice: a VAT-inclusive 120 at 20% becomes
            // 100.000000, and an exclusive price is passed on unchanged.
            list.Add(new KernelProductDto(
                r.Id.ToString(CultureInfo.InvariantCulture), r.Name, r.Code ?? "",
                r.UnitId.ToString(CultureInfo.InvariantCulture), unit, r.UnitName ?? "",
                vat.ToString("0.##", CultureInfo.InvariantCulture), vat,
                r.CategoryId?.ToString(CultureInfo.InvariantCulture), r.CategoryName,
                ToNetPrice((decimal)r.SalePrice, vat, r.PriceIncludesVat != 0),
                true,
                barcodes));
        }
        return list;
    }, ct);

    /// <summary>Beş haneli, yalnız rakamdan oluşan kod (tartılı ürün kodu).</summary>
    private static bool IsShortWeightCode(string code) =>
        code.Length == 5 && code.All(char.IsAsciiDigit);

    public Task<IReadOnlyDictionary<string, decimal>> GetInventoryAsync(string warehouseId, CancellationToken ct) => Task.Run<IReadOnlyDictionary<string, decimal>>(() =>
    {
        // As with cashiers, an unparsable warehouse id becomes 0. Stock is the sum of all signed
        // moves per product in that warehouse; a product with moves of +10 and −3 reports 7.
        long.TryParse(warehouseId, out var wh);
        using var cn = _db.Open();
        // Keys are invariant-culture product-id strings; a product with no moves in the warehouse
        // is absent from the result, not reported as zero.
        return cn.Query<(long ProductId, double Stok)>(
            "SELECT ProductId, CAST(COALESCE(SUM(Qty),0) AS REAL) FROM StockMoves WHERE WarehouseId=@wh GROUP BY ProductId",
            new { wh })
            .ToDictionary(r => r.ProductId.ToString(CultureInfo.InvariantCulture), r => (decimal)r.Stok);
    }, ct);

    public Task<WalkInPartnerDto> GetWalkInPartnerAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        using var cn = _db.Open();
        // Throws 404 when no walk-in party can be found; the exception reaches the caller
        // unchanged.
        var (id, title) = WalkIn(cn);
        return new WalkInPartnerDto(id.ToString(CultureInfo.InvariantCulture), title);
    }, ct);

    /// <summary>Perakende müşteri carisi: önce Settings'teki Pos.WalkInPartyId, yoksa kodu
    /// PERAKENDE olan ilk cari.</summary>
    private static (long Id, string Title) WalkIn(SqliteConnection cn)
    {
        // The configured id is used only if it parses and still names an existing party; otherwise
        // the lookup falls back to the code query.
        if (long.TryParse(cn.ExecuteScalar<string?>("SELECT Value FROM Settings WHERE Key='Pos.WalkInPartyId'"), out var id)
            && cn.ExecuteScalar<string?>("SELECT Title FROM Parties WHERE Id=@id", new { id }) is { } title)
            return (id, title);

        // When several parties have the code PERAKENDE, the one with the lowest id is taken.
        var row = cn.QueryFirstOrDefault<IdTitle>("SELECT Id, Title FROM Parties WHERE Code='PERAKENDE' ORDER BY Id LIMIT 1")
                  ?? throw new KernelApiException(404, "WALK_IN_PARTNER_NOT_FOUND",
                      "\"Perakende Müşteri\" carisi bulunamadı — BelvoRo'yı bu veritabanıyla bir kez açın.");
        return (row.Id, row.Title);
    }

    /// <summary>PosQuickLayouts/PosQuickGroups/PosQuickItems ile tasarlanmış düğme düzeni; yoksa
    /// PosQuick işaretli ürünler, o da yoksa kategori başına en fazla 24 ürün.</summary>
    public Task<IReadOnlyList<QuickScreenGroupDto>> GetQuickScreenLayoutAsync(string warehouseId, CancellationToken ct = default) => Task.Run<IReadOnlyList<QuickScreenGroupDto>>(() =>
    {
        using var cn = _db.Open();

        // Cihazın seçtiği düzen geçerliyse o, değilse ilk düzen.
        long? layoutId = null;
        // Layouts are consulted only when PosQuickGroups has a LayoutId column; without it
        // layoutId stays null, and the item queries then treat it as "all groups".
        if (SharedSchema.HasColumn(cn, "PosQuickGroups", "LayoutId"))
        {
            long? chosen = null;
            // Device failures are swallowed so the quick screen still loads. In that case chosen
            // stays null, the first query finds nothing, and the lowest layout id is used; with no
            // layouts at all, layoutId is null and groups from every layout are included.
            try { chosen = RequireDevice(cn).QuickLayoutId; } catch (KernelApiException) { }
            layoutId = cn.ExecuteScalar<long?>("SELECT Id FROM PosQuickLayouts WHERE Id=@chosen", new { chosen })
                ?? cn.ExecuteScalar<long?>("SELECT MIN(Id) FROM PosQuickLayouts");
        }

        // The designed layout is used only if at least one of its items points to an active
        // product; otherwise control falls through to the PosQuick and per-category fallbacks.
        if (SharedSchema.HasColumn(cn, "PosQuickItems", "GroupId")
            && cn.ExecuteScalar<long>(
                   "SELECT COUNT(*) FROM PosQuickItems i JOIN PosQuickGroups g ON g.Id=i.GroupId JOIN Products p ON p.Id=i.ProductId AND p.IsActive=1 WHERE (@layoutId IS NULL OR g.LayoutId=@layoutId)",
                   new { layoutId }) > 0)
        {
            // Each button's image is the item's own Image blob if set, otherwise the product's
            // first image by SortOrder, then Id.
            var items = cn.Query<DesignedItem>(
                    "SELECT g.Name AS GroupName, i.ProductId, p.Name AS ProductName, i.Label, i.Color, i.Display,\n" +
                    "       COALESCE(i.Image, (SELECT x.Data FROM ProductImages x WHERE x.ProductId=p.Id ORDER BY x.SortOrder, x.Id LIMIT 1)) AS Image\n" +
                    "FROM PosQuickItems i\n" +
                    "JOIN PosQuickGroups g ON g.Id=i.GroupId\n" +
                    "JOIN Products p ON p.Id=i.ProductId AND p.IsActive=1\n" +
                    "WHERE (@layoutId IS NULL OR g.LayoutId=@layoutId)\n" +
                    "ORDER BY g.SortOrder, g.Id, i.SortOrder, i.Id",
                    new { layoutId }).ToList();
            // GroupBy keeps groups in first-seen order, so the SQL ordering by group SortOrder and
            // then Id carries into the result; groups that share a name are merged into one.
            return items.GroupBy(i => i.GroupName)
                .Select(g => new QuickScreenGroupDto(g.Key,
                    [.. g.Select(i =>
                    {
                        string? src = null;
                        // An image is inlined as a data URI only when it is non-empty, under
                        // 600,000 bytes and of a recognised type; otherwise the button is
                        // text-only.
                        if (i.Image is { } data && data.Length > 0 && data.Length < 600_000)
                            if (MimeOf(data) is { } mime) src = "data:" + mime + ";base64," + Convert.ToBase64String(data);
                        // Render mode is 'text' without an image; with one it is the stored
                        // Display value, or 'imageText' when that is blank.
                        var renderMode = src is null ? "text" : string.IsNullOrWhiteSpace(i.Display) ? "imageText" : i.Display!;
                        var label = string.IsNullOrWhiteSpace(i.Label) ? i.ProductName : i.Label!;
                        return new QuickScreenButtonDto(
                            i.ProductId.ToString(CultureInfo.InvariantCulture), i.ProductName,
                            ImageUrl: null, Label: label, Color: i.Color ?? "", Display: renderMode, Image: src);
                    })])).ToList();
        }

        // The PosQuick flag is used only when the column exists and at least one active product
        // has it set; otherwise every active product is a candidate.
        var hasPosQuick = SharedSchema.HasColumn(cn, "Products", "PosQuick")
            && cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Products WHERE IsActive=1 AND PosQuick=1") > 0;
        // Without flagged products, ROW_NUMBER per category keeps the first 24 products of each
        // category by name, and products with no category share one partition. Flagged products
        // are not capped.
        var rows = cn.Query<(long Id, string Name, string? CategoryName)>(!hasPosQuick
            ? """
              SELECT Id, Name, CategoryName FROM (
                SELECT p.Id, p.Name, c.Name AS CategoryName,
                       ROW_NUMBER() OVER (PARTITION BY p.CategoryId ORDER BY p.Name) AS rn
                FROM Products p LEFT JOIN Categories c ON c.Id=p.CategoryId WHERE p.IsActive=1)
              WHERE rn <= 24 ORDER BY CategoryName, Name
              """
              : "SELECT p.Id, p.Name, c.Name FROM Products p LEFT JOIN Categories c ON c.Id=p.CategoryId\n" +
              "WHERE p.IsActive=1 AND p.PosQuick=1 ORDER BY c.Name, p.Name").ToList();

        // Images are loaded only for the flagged-product branch; the per-category branch always
        // yields text buttons.
        var images = new Dictionary<long, string>();
        // Rows arrive ordered by product, then SortOrder and Id, and only the first recognised
        // image per product is kept, so an unrecognised first image lets the next one be used. The
        // size limit here is 400,000 bytes, below the designed layout's limit.
        if (hasPosQuick)
            foreach (var (productId, data) in cn.Query<(long ProductId, byte[] Data)>(
                "SELECT i.ProductId, i.Data FROM ProductImages i\n" +
                "JOIN Products p ON p.Id=i.ProductId AND p.PosQuick=1 AND p.IsActive=1\n" +
                "WHERE length(i.Data) < 400000 ORDER BY i.ProductId, i.SortOrder, i.Id"))
                if (!images.ContainsKey(productId) && MimeOf(data) is { } mime)
                    images[productId] = "data:" + mime + ";base64," + Convert.ToBase64String(data);

        // Blank or missing category names are grouped under 'Genel'. Display is 'imageText' when
        // an image was found and null otherwise.
        return rows.GroupBy(r => string.IsNullOrWhiteSpace(r.CategoryName) ? "Genel" : r.CategoryName!)
            .Select(g => new QuickScreenGroupDto(g.Key,
                [.. g.Select(r =>
                {
                    var src = images.GetValueOrDefault(r.Id);
                    return new QuickScreenButtonDto(
                        r.Id.ToString(CultureInfo.InvariantCulture), r.Name, ImageUrl: null, Label: r.Name,
                        Color: "", Display: src is null ? null : "imageText", Image: src);
                })])).ToList();
    }, ct);

    /// <summary>
    /// Detection checks only the leading signature bytes of PNG, JPEG, GIF and BMP; any other data
    /// returns null, and callers then leave that image out.
    /// </summary>
    private static string? MimeOf(byte[] d)
    {
        if (d.Length > 4 && d[0] == 0x89 && d[1] == 0x50) return "image/png";
        if (d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8) return "image/jpeg";
        if (d.Length > 3 && d[0] == (byte)'G' && d[1] == (byte)'I' && d[2] == (byte)'F') return "image/gif";
        if (d.Length > 2 && d[0] == (byte)'B' && d[1] == (byte)'M') return "image/bmp";
        return null;
    }

    // ---------------- Fiyat politikası + "Ağ Yok" cari seçimi/canlı bakiyesi ----------------

    /// <summary>"Ağ Yok" modu — sıfır fiyatlı satış politikası paylaşılan <c>Settings</c>
    /// tablosundaki Pos.* anahtarlarından okunur.</summary>
    public Task<SalePolicyDto> GetSalePolicyAsync(CancellationToken ct) => Task.Run(() =>
    {
        using var cn = _db.Open();
        var map = cn.Query<(string Key, string? Value)>("SELECT Key, Value FROM Settings WHERE Key LIKE 'Pos.%'")
            .ToDictionary(r => r.Key, r => r.Value, StringComparer.OrdinalIgnoreCase);
        // A flag is true only when its value trims to exactly '1'. A missing key or a null value
        // gives the default, and any other text, such as 'true', gives false.
        static bool Flag(string key, bool def, Dictionary<string, string?> m) =>
            m.TryGetValue(key, out var v) && v is not null ? v.Trim() == "1" : def;

        // Defaults: zero-price sales are off, approval for zero prices is on, and forced price
        // entry for unpriced products is off.
        return new SalePolicyDto(
            Flag("Pos.AllowZeroPriceSale", false, map),
            Flag("Pos.RequireApprovalForZeroPrice", true, map),
            Flag("Pos.RequirePriceForUnpricedProducts", false, map));
    }, ct);

    /// <summary>"Ağ Yok" modu — cari bakiyesi canlı hesaplanır: belgeler (türe göre + / −)
    /// ve kasa hareketleri.</summary>
    private const string PartyBalanceSql =
        "COALESCE((SELECT SUM(d.GrandTotal * d.ExchangeRate * CASE d.DocType WHEN 1 THEN 1 WHEN 20 THEN 1 WHEN 4 THEN 1 WHEN 2 THEN -1 WHEN 3 THEN -1 ELSE 0 END)\n" +
        "          FROM Documents d WHERE d.PartyId = p.Id), 0)\n" +
        "+ COALESCE((SELECT SUM(-c.Direction * c.Amount) FROM CashMoves c WHERE c.PartyId = p.Id), 0)";

    public Task<IReadOnlyList<PosPartnerOptionDto>> GetTerminalPartnersAsync(string terminalId, string? search, CancellationToken ct = default)
        => Task.Run<IReadOnlyList<PosPartnerOptionDto>>(() =>
        {
            using var cn = _db.Open();

            // A blank search disables the filter; otherwise the trimmed text is wrapped in %
            // wildcards and matched against title, code, phone and tax number.
            var like = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%";
            // PartyBalanceSql refers to the alias p, so it works only inside a query over Parties
            // aliased as p. Documents count as GrandTotal times ExchangeRate, added for types 1,
            // 20 and 4, subtracted for 2 and 3, and ignored otherwise; cash moves subtract
            // Direction times Amount. Example: a 100 sale plus a cash move of 60 with direction 1
            // gives 40. At most 100 rows are returned, and balances go through SharedDb.Round2.
            return [.. cn.Query<(long Id, string Title, string? Phone, string? Code, double Balance)>(
                "SELECT p.Id, p.Title, p.Phone, p.Code, CAST(" + PartyBalanceSql + " AS REAL) AS Balance FROM Parties p\n" +
                "WHERE p.IsActive=1 AND p.Kind IN (0, 2)\n" +
                "  AND (@s IS NULL OR p.Title LIKE @s OR p.Code LIKE @s OR p.Phone LIKE @s OR p.TaxNo LIKE @s)\n" +
                "ORDER BY p.Title LIMIT 100",
                new { s = like })
                .Select(p => new PosPartnerOptionDto(p.Id.ToString(CultureInfo.InvariantCulture), p.Title, p.Phone ?? "", p.Code ?? "", SharedDb.Round2((decimal)p.Balance)))];
        }, ct);

    public Task<decimal> GetPartnerLiveBalanceAsync(string partnerId, CancellationToken ct = default) => Task.Run(() =>
    {
        // ParseId rejects a non-numeric id with 422 before any connection is opened.
        var id = ParseId(partnerId, "Cari");
        using var cn = _db.Open();
        // The COALESCE terms always give a number, so null comes back only when no party row
        // exists, and that becomes 404. Inactive parties still get a balance.
        var bal = cn.ExecuteScalar<double?>("SELECT CAST(" + PartyBalanceSql + " AS REAL) FROM Parties p WHERE p.Id=@id", new { id });
        if (bal is null) throw new KernelApiException(404, "PARTNER_NOT_FOUND", "Cari bulunamadı.");
        return SharedDb.Round2((decimal)bal);
    }, ct);

    // ---------------- Veresiye satışlar ve tahsilat ----------------

    /// <summary>Carinin kalanı olan perakende satışları. Ödenen tutar, aynı belge numarasıyla
    /// yazılmış tahsilat hareketlerinin toplamıdır.</summary>
    private static List<OpenSale> OpenSales(SqliteConnection cn, long partyId, SqliteTransaction? tx = null)
    {
        // Paid sums the Kind 0 cash moves whose DocNo equals the sale number and whose party
        // matches. WriteSale and PostCreditCollectionAsync both write such moves, so payments at
        // the till and later collections both reduce what remains.
        var raw = cn.Query<OpenSale>(
            "SELECT d.Id, d.No, d.Date, d.GrandTotal,\n" +
            "       CAST(COALESCE((SELECT SUM(c.Amount) FROM CashMoves c WHERE c.Kind=0 AND c.DocNo=d.No AND c.PartyId=d.PartyId), 0) AS REAL) AS Paid,\n" +
            "       d.Note\n" +
            "FROM Documents d WHERE d.DocType=20 AND d.PartyId=@partyId\n" +
            "ORDER BY d.Date, d.Id",
            new { partyId }, transaction: tx);
        // Sales are returned oldest first, and any sale with at most half a cent left is treated
        // as settled. Example: GrandTotal 50 and Paid 49.996 leave 0.004 and the sale is dropped;
        // 50 and 40 leave 10 and it stays.
        return [.. raw.Where(s => (decimal)s.GrandTotal - (decimal)s.Paid > 0.005m)];
    }

    /// <summary>Satış notunun <c>"... / KasiyerAdi"</c> biçiminden kasiyer adı.</summary>
    private static string CashierFromNote(string? note)
    {
        // A null or empty note gives an empty name.
        if (string.IsNullOrEmpty(note)) return "";
        // WriteSale writes notes as 'POS: device / cashier'. The text after the last ' / ' is
        // taken, so 'POS: Front / Evening' yields 'Evening', and a note without the separator
        // yields ''.
        var idx = note.LastIndexOf(" / ", StringComparison.Ordinal);
        return idx < 0 ? "" : note[(idx + 3)..].Trim();
    }

    public Task<CreditAccountDto> GetCreditSalesAsync(string partnerId, CancellationToken ct = default) => Task.Run(() =>
    {
        var id = ParseId(partnerId, "Cari");
        using var cn = _db.Open();
        // The party must exist even when it has no open sales; in that case an account with no
        // sales and a zero total is returned.
        var title = cn.ExecuteScalar<string?>("SELECT Title FROM Parties WHERE Id=@pid", new { pid = id })
                    ?? throw new KernelApiException(404, "PARTNER_NOT_FOUND", "Cari bulunamadı.");

        var sales = OpenSales(cn, id);
        // The line query is skipped when there are no open sales; otherwise Dapper expands the id
        // array into an IN list.
        var lines = sales.Count == 0
            ? []
            : cn.Query<(long DocumentId, string? Description, double Quantity, double NetAmount, double VatAmount)>(
                "SELECT DocumentId, Description, Quantity, NetAmount, VatAmount FROM DocumentLines WHERE DocumentId IN @ids ORDER BY DocumentId, SortOrder, Id",
                new { ids = sales.Select(s => s.Id).ToArray() }).ToList();

        var dtos = sales.Select(s =>
        {
            // Gross and paid are each rounded to two decimals before subtracting, so Remaining is
            // the difference of two rounded values.
            var gross = SharedDb.Round2((decimal)s.GrandTotal);
            var paid = SharedDb.Round2((decimal)s.Paid);
            // Line amounts are net plus VAT rounded to two decimals, and lines are matched to
            // their sale in memory.
            return new CreditSaleDto(s.Id.ToString(CultureInfo.InvariantCulture), s.No, SharedDb.ParseDate(s.Date),
                CashierFromNote(s.Note), gross, paid, gross - paid,
                [.. lines.Where(l => l.DocumentId == s.Id)
                    .Select(l => new CreditSaleLineDto(l.Description ?? "", (decimal)l.Quantity, SharedDb.Round2((decimal)(l.NetAmount + l.VatAmount))))]);
        }).ToList();

        return new CreditAccountDto(partnerId, title, dtos.Sum(d => d.Remaining), dtos);
    }, ct);

    public Task<CreditCollectionResult> PostCreditCollectionAsync(CreditCollectionRequest request, CancellationToken ct = default) => Task.Run(() =>
    {
        var id = ParseId(request.PartnerId, "Cari");
        // A non-positive amount is rejected before the database is touched.
        if (request.Amount <= 0) throw new KernelApiException(422, "VALIDATION", "Tahsilat tutarı sıfırdan büyük olmalı.");
        // Any method other than 'Card', ignoring case, counts as cash, including null or unknown
        // values.
        var cash = !string.Equals(request.Method, "Card", StringComparison.OrdinalIgnoreCase);

        using var cn = _db.Open();
        // The device is resolved before the transaction begins; it supplies the default accounts
        // and the name used in move descriptions.
        var dev = RequireDevice(cn);
        // The duplicate check, the read of open sales and all inserts share one transaction, so
        // either every allocation row is written or none is.
        using var tx = cn.BeginTransaction();
        // Aynı tahsilat kimliği daha önce kaydedildiyse tekrar yazılmaz.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM CashMoves WHERE SerialNo=@id2", new { id2 = request.Id2 }, transaction: tx) > 0)
            throw new KernelApiException(409, "DUPLICATE", "Bu tahsilat zaten kaydedilmiş.");

        // İstemci seçtiği satışların kimliklerini gönderiyorsa yalnız onlar kapatılır.
        var sales = OpenSales(cn, id, tx);
        // Sent ids that are not open sales of this party are ignored. If none match, totalOpen is
        // 0, and any positive amount is then refused as an overpayment.
        if (request.SaleIds is { Count: > 0 })
        {
            var wanted = request.SaleIds.ToHashSet();
            sales = [.. sales.Where(s => wanted.Contains(s.Id.ToString(CultureInfo.InvariantCulture)))];
        }
        // Example: remainders of 100.00 and 80.00 give 180.00, so any amount up to 180.005 passes
        // the check below.
        var totalOpen = sales.Sum(s => SharedDb.Round2((decimal)s.GrandTotal) - SharedDb.Round2((decimal)s.Paid));
        if (request.Amount > totalOpen + 0.005m)
            throw new KernelApiException(409, "OVERPAYMENT", $"Tutar seçili fişlerin kalanını ({totalOpen:#,0.00} TL) aşıyor.");

        // One account is chosen for the whole collection, not one per sale.
        var accountId = cash ? CashAccountFor(cn, dev, tx) : CardAccountFor(cn, dev, tx);
        var now = SharedDb.FormatDate(DateTime.Now);
        var remainingToApply = request.Amount;
        var allocations = new List<CreditAllocationDto>();

        // Money is applied to the oldest sale first. Example: 150 against remainders of 100 and 80
        // writes moves of 100 and 50, leaving 0 and 30.
        foreach (var s in sales)
        {
            if (remainingToApply <= 0) break;
            var rem = SharedDb.Round2((decimal)s.GrandTotal) - SharedDb.Round2((decimal)s.Paid);
            var applied = Math.Min(remainingToApply, rem);

            // Each allocation is a Kind 0, direction 1 cash move that carries the sale number as
            // DocNo, which OpenSales counts as paid. Every row carries the request's id2 as
            // SerialNo, and the duplicate check above relies on that.
            cn.Execute(
                "INSERT INTO CashMoves(AccountId, Date, Kind, Direction, Amount, PartyId, Description, DocNo, SerialNo, CreatedAt)\n" +
                "VALUES (@accountId, @now, 0, 1, @amount, @pid, @desc, @no, @id2, @now)",
                new { accountId, now, amount = (double)applied, pid = id,
                      desc = "Veresiye tahsilatı (" + (cash ? "Nakit" : "Kart") + ") - " + dev.Name, no = s.No, id2 = request.Id2 },
                transaction: tx);

            remainingToApply -= applied;
            allocations.Add(new CreditAllocationDto(s.Id.ToString(CultureInfo.InvariantCulture), s.No, applied, rem - applied));
        }

        tx.Commit();
        // The result echoes the requested amount; because of the half-cent tolerance, up to 0.005
        // of it may be left unallocated.
        return new CreditCollectionResult(request.Amount, allocations);
    }, ct);

    /// <summary>Cihazda tanımlı kasa hesabı geçerliyse o, değilse ilk uygun aktif hesap.</summary>
    private static long CashAccountFor(SqliteConnection cn, DeviceRow dev, SqliteTransaction tx)
    {
        // The configured account only has to exist. Otherwise the lowest-id active account of type
        // 0 is used, and if there is none the call ends with 422.
        if (dev.CashAccountId is { } id && AccountExists(cn, id, tx)) return id;
        return FirstAccount(cn, 0, tx) ?? throw new KernelApiException(422, "VALIDATION", "BelvoRo'da aktif bir kasa hesabı bulunamadı.");
    }

    private static long CardAccountFor(SqliteConnection cn, DeviceRow dev, SqliteTransaction tx)
    {
        // Card fallback chain: an existing configured account, then the first active account of
        // type 2, then of type 1, and finally the cash account, so a card payment fails only when
        // no cash account can be found either.
        if (dev.CardAccountId is { } id && AccountExists(cn, id, tx)) return id;
        return FirstAccount(cn, 2, tx) ?? FirstAccount(cn, 1, tx) ?? CashAccountFor(cn, dev, tx);
    }

    /// <summary>
    /// Counts the account whether it is active or not; the read runs inside the caller's
    /// transaction.
    /// </summary>
    private static bool AccountExists(SqliteConnection cn, long id, SqliteTransaction tx)
        => cn.ExecuteScalar<long>("SELECT COUNT(*) FROM CashAccounts WHERE Id=@id", new { id }, transaction: tx) > 0;

    /// <summary>
    /// Returns null when no active account of the given type exists, which lets callers chain
    /// fallbacks with ??.
    /// </summary>
    private static long? FirstAccount(SqliteConnection cn, int type, SqliteTransaction tx)
        => cn.ExecuteScalar<long?>(
            "SELECT Id FROM CashAccounts WHERE IsActive=1 AND Type=@type ORDER BY Id LIMIT 1",
            new { type }, transaction: tx);

    public Task<string> SendAsync(string method, string path, string payloadJson, CancellationToken ct)
        => Task.Run(() =>
        {
            // The query string and trailing slashes are removed and the verb is upper-cased, so
            // 'post' to '/api/invoices/?x=1' still writes a sale.
            var route = path.Split('?')[0].TrimEnd('/');
            var verb = method.ToUpperInvariant();
            if (verb == "POST" && route == "/api/invoices") return WriteSale(payloadJson);
            if (verb == "POST" && route == "/api/pos-shifts") return OpenShift(payloadJson);
            // Shift routes have the form by-id2/{id}/close or by-id2/{id}/report and match for any
            // verb. The last slash separates the id from the action, and the id is then
            // URL-unescaped, so 'by-id2/a%2F1/close' closes shift 'a/1'. An empty id puts the
            // slash at position 0, and the request falls through to 404.
            if (route.StartsWith("/api/pos-shifts/by-id2/", StringComparison.Ordinal))
            {
                var rest = route["/api/pos-shifts/by-id2/".Length..];
                var slash = rest.LastIndexOf('/');
                if (slash > 0)
                {
                    var shiftId2 = Uri.UnescapeDataString(rest[..slash]);
                    var action = rest[(slash + 1)..];
                    if (action == "close") return CloseShift(shiftId2, payloadJson);
                    if (action == "report") return ShiftReport(shiftId2, payloadJson);
                }
            }
            // Any other method and path combination is refused with 404.
            throw new KernelApiException(404, "NOT_FOUND", $"Desteklenmeyen işlem: {method} {path}");
        }, ct);

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching; snake_case fields depend on
    /// the JsonPropertyName attributes of the payload classes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static T Deserialize<T>(string json)
    {
        try
        {
            // A body of 'null' deserialises to null and is turned into a JsonException, so it
            // surfaces as 422 VALIDATION just like malformed JSON.
            return JsonSerializer.Deserialize<T>(json, JsonOptions)
                   ?? throw new JsonException("boş gövde");
        }
        catch (JsonException ex)
        {
            throw new KernelApiException(422, "VALIDATION", $"Kayıt çözümlenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// RoundtripKind keeps any 'Z' or offset information: UTC values are converted to local time,
    /// other values are kept as parsed, and null or unparsable input becomes the current local
    /// time.
    /// </summary>
    private static DateTime ToLocal(string? iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? (d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d)
            : DateTime.Now;

    /// <summary>
    /// Parses with the invariant culture and integer style only, so '12' works, while '12.0' or an
    /// empty value fails with 422 naming the field.
    /// </summary>
    private static long ParseId(string? value, string what) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? id
            : throw new KernelApiException(422, "VALIDATION", $"{what} kimliği geçersiz: \"{value}\".");

    private string WriteSale(string payloadJson)
    {
        // The body, id2 and at least one line are all checked before any connection is opened.
        var p = Deserialize<SalePayload>(payloadJson);
        if (string.IsNullOrWhiteSpace(p.Id2))
            throw new KernelApiException(422, "VALIDATION", "Satış kimliği (id2) eksik.");
        if (p.Lines.Count == 0)
            throw new KernelApiException(422, "VALIDATION", "Satışta hiç satır yok.");

        using var cn = _db.Open();
        // The device supplies the warehouse, id and name used for the document, the stock moves
        // and the descriptions.
        var dev = RequireDevice(cn);
        using var tx = cn.BeginTransaction();
        // id2 is stored as Documents.ExternalId, so a second submission of the same sale is
        // refused with 409 before anything is written.
        if (cn.ExecuteScalar<long?>("SELECT Id FROM Documents WHERE ExternalId=@id2", new { id2 = p.Id2 }, transaction: tx) is not null)
            throw new KernelApiException(409, "DUPLICATE", "Bu satış zaten kaydedilmiş.");

        // The walk-in id is resolved even for named partners because the credit check compares
        // against it; when no walk-in party exists, every sale therefore fails with 404.
        var walkInPartyId = WalkIn(cn).Id;
        // A blank partner id means the walk-in party; a given id must parse and exist.
        var partyId = string.IsNullOrWhiteSpace(p.PartnerId) ? walkInPartyId : ParseId(p.PartnerId, "Cari");
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Parties WHERE Id=@partyId", new { partyId }, transaction: tx) == 0)
            throw new KernelApiException(422, "VALIDATION", $"Cari bulunamadı (Id={partyId}).");

        // A non-numeric cashier id is stored as null instead of being rejected.
        long? cashierUserId = long.TryParse(p.CashierId, out var cu) ? cu : null;

        // Each line is checked against Products inside the transaction; one unknown product aborts
        // the whole sale with 422, and nothing is committed.
        var lines = p.Lines.Select(l =>
        {
            var productId = ParseId(l.ProductId, "Ürün");
            var product = cn.QueryFirstOrDefault<ProductBrief>(
                "SELECT Name, UnitId, VatRate FROM Products WHERE Id=@productId", new { productId }, transaction: tx);
            if (product is null)
                throw new KernelApiException(422, "VALIDATION", $"Ürün bulunamadı (Id={productId}).");

            // VAT rate precedence: the explicit vat_rate, then vat_rate_id parsed as a number,
            // then the product's stored rate.
            var vatRate = l.VatRate
                          ?? (decimal.TryParse(l.VatRateId, NumberStyles.Number, CultureInfo.InvariantCulture, out var vr)
                              ? vr
                              : (decimal)product.VatRate);
            // A non-numeric unit id falls back to the product's unit.
            long? unitId = long.TryParse(l.UnitId, out var u) ? u : product.UnitId;

            // Example: quantity 2, unit price 10, discount 10 and VAT 20 give gross 20.00, net
            // 18.00 and VAT 3.60. Net is computed from the unrounded product, VAT from the rounded
            // net, and each result is rounded to two decimals.
            var gross = SharedDb.Round2(l.Quantity * l.UnitPrice);
            var net = SharedDb.Round2(l.Quantity * l.UnitPrice * (1m - l.DiscountRate / 100m));
            var vat = SharedDb.Round2(net * vatRate / 100m);
            return new
            {
                ProductId = productId,
                Name = string.IsNullOrWhiteSpace(l.Name) ? product.Name : l.Name!,
                Qty = l.Quantity, UnitId = unitId, Price = l.UnitPrice, Disc = l.DiscountRate, Vat = vatRate,
                GrossAmount = gross, Net = net, VatAmt = vat,
            };
        }).ToList();

        // DiscountTotal is later stored as subTotal minus netTotal, and GrandTotal is net plus
        // VAT; for the example line that is 2.00 of discount and a total of 21.60.
        var subTotal = lines.Sum(l => l.GrossAmount);
        var netTotal = lines.Sum(l => l.Net);
        var vatTotal = lines.Sum(l => l.VatAmt);
        var grandTotal = netTotal + vatTotal;
        var cashier = p.CashierName ?? "";
        var now = SharedDb.FormatDate(DateTime.Now);
        // The receipt number becomes Documents.No and the DocNo of every payment move, which is
        // how OpenSales links payments to this sale; it falls back to id2. For the credit check
        // below, a total of 21.60 with 10 paid in cash leaves 11.60 unpaid, which is allowed for a
        // named partner and refused for the walk-in party.
        var receiptNo = string.IsNullOrWhiteSpace(p.PosReceiptNo) ? p.Id2 : p.PosReceiptNo!;

        // Ödenmeyen kısım veresiyedir; perakende müşteriye veresiye satış yapılamaz.
        if (SharedDb.Round2(grandTotal - p.Payments.Where(x => !IsCredit(x.Method)).Sum(x => x.Amount)) > 0.005m && partyId == walkInPartyId)
            throw new KernelApiException(422, "VALIDATION", "Veresiye satış Perakende Müşteri'ye yapılamaz.");

        // The document is inserted as DocType 20 in TRY at rate 1 with AffectsStock set, and
        // last_insert_rowid in the same command returns its id. The sale date comes from
        // created_at through ToLocal, while CreatedAt is the current time.
        var docId = cn.ExecuteScalar<long>(
            "INSERT INTO Documents(DocType, No, Date, PartyId, WarehouseId, Currency, ExchangeRate, AffectsStock, Note,\n" +
            "                      SubTotal, DiscountTotal, VatTotal, GrandTotal, CreatedAt,\n" +
            "                      PosDeviceId, PosCashierId, PosShiftId2, ExternalId)\n" +
            "VALUES (20, @no, @saleDate, @partyId, @wh, 'TRY', 1, 1, @note,\n" +
            "        @subTotal, @discount, @vatTotal, @grandTotal, @now,\n" +
            "        @devId, @cashierId, @shift, @id2);\n" +
            "SELECT last_insert_rowid();",
            new
            {
                no = receiptNo, saleDate = SharedDb.FormatDate(ToLocal(p.Date)), partyId, wh = dev.WarehouseId,
                note = "POS: " + dev.Name + " / " + cashier, subTotal = (double)subTotal, discount = (double)(subTotal - netTotal),
                vatTotal = (double)vatTotal, grandTotal = (double)grandTotal, now, devId = dev.Id,
                cashierId = cashierUserId, shift = p.ShiftId2, id2 = p.Id2,
            },
            transaction: tx);

        // SortOrder follows the payload's line order starting at 0, and GetCreditSalesAsync lists
        // lines in that order.
        var order = 0;
        foreach (var l in lines)
        {
            cn.Execute(
                "INSERT INTO DocumentLines(DocumentId, ProductId, Description, Quantity, UnitId, UnitPrice, DiscountRate, VatRate, NetAmount, VatAmount, SortOrder)\n" +
                "VALUES (@docId, @ProductId, @Name, @Qty, @UnitId, @Price, @Disc, @Vat, @Net, @VatAmt, @order)",
                new
                {
                    docId, l.ProductId, l.Name, Qty = (double)l.Qty, l.UnitId, Price = (double)l.Price,
                    Disc = (double)l.Disc, Vat = (double)l.Vat, Net = (double)l.Net, VatAmt = (double)l.VatAmt, order = order++,
                },
                transaction: tx);
            // Each line also removes its quantity from the device's warehouse as a negative stock
            // move, which GetInventoryAsync sums.
            cn.Execute(
                "INSERT INTO StockMoves(DocumentId, ProductId, WarehouseId, Qty) VALUES (@docId, @ProductId, @wh, @qty)",
                new { docId, l.ProductId, wh = dev.WarehouseId, qty = -(double)l.Qty },
                transaction: tx);
        }

        // Veresiye dışındaki ödemeler kasa/kart hesabına hareket olarak yazılır.
        foreach (var pay in p.Payments.Where(x => !IsCredit(x.Method) && x.Amount != 0))
        {
            // Credit payments and zero amounts write no move; the unpaid part stays open on the
            // document until PostCreditCollectionAsync settles it. Each payment picks its account
            // through the same cash and card fallbacks used for collections.
            bool cash = !string.Equals(pay.Method, "Card", StringComparison.OrdinalIgnoreCase);
            var accountId = cash ? CashAccountFor(cn, dev, tx) : CardAccountFor(cn, dev, tx);
            // Payment moves carry no SerialNo; they are dated with the sale date and carry the
            // receipt number as DocNo.
            cn.Execute(
                "INSERT INTO CashMoves(AccountId, Date, Kind, Direction, Amount, PartyId, Description, DocNo, CreatedAt)\n" +
                "VALUES (@accountId, @saleDate, 0, 1, @amount, @partyId, @desc, @no, @now)",
                new
                {
                    accountId, saleDate = SharedDb.FormatDate(ToLocal(p.Date)), amount = (double)pay.Amount, partyId,
                    desc = "POS satış (" + (cash ? "Nakit" : "Kart") + ") - " + dev.Name, no = receiptNo, now,
                },
                transaction: tx);
        }

        // Nothing becomes visible to other connections until this commit; an exception before it
        // disposes the transaction, which rolls it back.
        tx.Commit();
        // Returns a JSON object whose '_id' is the new document id as a string, e.g. {"_id":"42"}.
        return JsonSerializer.Serialize(
            new Dictionary<string, string?> { ["_id"] = docId.ToString(CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// Only 'Credit', ignoring case, counts as credit; null does not.
    /// </summary>
    private static bool IsCredit(string? method) => string.Equals(method, "Credit", StringComparison.OrdinalIgnoreCase);

    private string OpenShift(string payloadJson)
    {
        // Only id2 is required; opening cash defaults to 0, and a missing OpenedAt means now.
        var p = Deserialize<ShiftOpenPayload>(payloadJson);
        if (string.IsNullOrWhiteSpace(p.Id2))
            throw new KernelApiException(422, "VALIDATION", "Vardiya kimliği (id2) eksik.");

        using var cn = _db.Open();
        var dev = RequireDevice(cn);
        // Upsert keyed on Id2: a repeated open updates the device, cashier and opening cash but
        // keeps the first OpenedAt and the current Status, so a closed shift stays CLOSED.
        cn.Execute(
            "INSERT INTO PosShifts(Id2, DeviceId, CashierId, CashierName, OpenedAt, OpeningCash, Status)\n" +
            "VALUES (@Id2, @devId, @cashierId, @CashierName, @openedAt, @cash, 'OPEN')\n" +
            "ON CONFLICT(Id2) DO UPDATE SET DeviceId=excluded.DeviceId, CashierId=excluded.CashierId,\n" +
            "    CashierName=excluded.CashierName, OpeningCash=excluded.OpeningCash",
            new { p.Id2, devId = dev.Id, cashierId = long.TryParse(p.CashierId, out var cu) ? cu : (long?)null,
                  p.CashierName, openedAt = SharedDb.FormatDate(p.OpenedAt is null ? DateTime.Now : ToLocal(p.OpenedAt)), cash = (double)p.OpeningCash });
        return ShiftIdJson(cn, p.Id2);
    }

    private string CloseShift(string id2, string payloadJson)
    {
        // Missing amounts deserialise as 0, and a missing ClosedAt means now.
        var p = Deserialize<ShiftClosePayload>(payloadJson);
        using var cn = _db.Open();
        var dev = RequireDevice(cn);
        var closedAt = SharedDb.FormatDate(p.ClosedAt is null ? DateTime.Now : ToLocal(p.ClosedAt));
        // For a shift with no row yet, a closed row is created with OpenedAt equal to the close
        // time and zero opening cash. For an existing shift only the closing fields and Status
        // change, and the cashier and opening values are kept.
        cn.Execute(
            "INSERT INTO PosShifts(Id2, DeviceId, OpenedAt, OpeningCash, ClosedAt, ClosingCashCounted, ClosingCashExpected, Status)\n" +
            "VALUES (@id2, @devId, @closedAt, 0, @closedAt, @counted, @expected, 'CLOSED')\n" +
            "ON CONFLICT(Id2) DO UPDATE SET ClosedAt=excluded.ClosedAt, ClosingCashCounted=excluded.ClosingCashCounted,\n" +
            "    ClosingCashExpected=excluded.ClosingCashExpected, Status='CLOSED'",
            new { id2, devId = dev.Id, closedAt, counted = (double)p.ClosingCashCounted, expected = (double)p.ClosingCashExpected });
        return ShiftIdJson(cn, id2);
    }

    private string ShiftReport(string id2, string payloadJson)
    {
        using var cn = _db.Open();
        var dev = RequireDevice(cn);
        // Stores the raw request body as ReportJson. An unknown shift gets a row opened now with
        // zero cash, and this statement does not set its Status.
        cn.Execute(
            "INSERT INTO PosShifts(Id2, DeviceId, OpenedAt, OpeningCash, ReportJson) VALUES (@id2, @devId, @now, 0, @payloadJson)\n" +
            "ON CONFLICT(Id2) DO UPDATE SET ReportJson=excluded.ReportJson",
            new { id2, devId = dev.Id, now = SharedDb.FormatDate(DateTime.Now), payloadJson });
        return ShiftIdJson(cn, id2);
    }

    private static string ShiftIdJson(SqliteConnection cn, string id2)
    {
        // Reads back the row id after the upsert; each caller has just inserted or updated the
        // row, so it exists here.
        var shiftId = cn.ExecuteScalar<long>("SELECT Id FROM PosShifts WHERE Id2=@id2", new { id2 });
        return JsonSerializer.Serialize(
            new Dictionary<string, string?> { ["_id"] = shiftId.ToString(CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// Maps the sale body. Renamed fields use snake_case names, while payments and lines bind
    /// through the web defaults as 'payments' and 'lines'. Both lists start empty, so a body
    /// without lines fails WriteSale's line check.
    /// </summary>
    private sealed class SalePayload
    {
        [JsonPropertyName("invoice_id")] public string? Id2 { get; set; }
        [JsonPropertyName("partner_id")] public string? PartnerId { get; set; }
        [JsonPropertyName("cashier_id")] public string? CashierId { get; set; }
        [JsonPropertyName("cashier_name")] public string? CashierName { get; set; }
        [JsonPropertyName("shift_id")] public string? ShiftId2 { get; set; }
        [JsonPropertyName("created_at")] public string? Date { get; set; }
        /// <summary>Fiş sıra numarası (boş gelirse Id2 kullanılır).</summary>
        [JsonPropertyName("receipt_no")] public string? PosReceiptNo { get; set; }
        public List<SalePaymentPayload> Payments { get; set; } = [];
        public List<SaleLinePayload> Lines { get; set; } = [];
    }

    /// <summary>
    /// Method is compared with 'Credit' and 'Card' ignoring case; any other value counts as cash.
    /// </summary>
    private sealed class SalePaymentPayload
    {
        public string? Method { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Row shape for OpenSales; totals come back as doubles and are converted to decimal before
    /// comparing, and Date is parsed with SharedDb.ParseDate.
    /// </summary>
    private sealed class OpenSale
    {
        public long Id { get; set; }
        public string No { get; set; } = "";
        public string Date { get; set; } = "";
        public double GrandTotal { get; set; }
        public double Paid { get; set; }
        public string? Note { get; set; }
    }

    private sealed class IdTitle
    {
        public long Id { get; set; }
        public string Title { get; set; } = "";
    }

    private sealed class ProductBrief
    {
        public string Name { get; set; } = "";
        public long UnitId { get; set; }
        public double VatRate { get; set; }
    }

    private sealed class DesignedItem
    {
        public string GroupName { get; set; } = "";
        public long ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public string? Label { get; set; }
        public string? Color { get; set; }
        public string? Display { get; set; }
        public byte[]? Image { get; set; }
    }

    /// <summary>
    /// Quantity has no attribute and binds as 'quantity'; a null vat_rate lets vat_rate_id or the
    /// product's rate apply.
    /// </summary>
    private sealed class SaleLinePayload
    {
        [JsonPropertyName("product_id")] public string? ProductId { get; set; }
        [JsonPropertyName("product_name")] public string? Name { get; set; }
        [JsonPropertyName("unit_id")] public string? UnitId { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>KDV hariç, iskontosuz birim fiyat; App bunu amount_incl_vat adıyla gönderir.</summary>
        [JsonPropertyName("amount_incl_vat")] public decimal UnitPrice { get; set; }
        [JsonPropertyName("discount_rate")] public decimal DiscountRate { get; set; }
        [JsonPropertyName("vat_rate_id")] public string? VatRateId { get; set; }
        [JsonPropertyName("vat_rate")] public decimal? VatRate { get; set; }
    }

    /// <summary>
    /// shiftId maps to Id2; the other fields bind by camelCase names such as 'openingCash' and
    /// 'openedAt'.
    /// </summary>
    private sealed class ShiftOpenPayload
    {
        [JsonPropertyName("shiftId")] public string? Id2 { get; set; }
        public string? CashierId { get; set; }
        public string? CashierName { get; set; }
        public decimal OpeningCash { get; set; }
        public string? OpenedAt { get; set; }
    }

    /// <summary>
    /// Counted and expected cash are stored side by side; no difference between them is computed
    /// here.
    /// </summary>
    private sealed class ShiftClosePayload
    {
        [JsonPropertyName("closingCash")] public decimal ClosingCashCounted { get; set; }
        [JsonPropertyName("expectedCash")] public decimal ClosingCashExpected { get; set; }
        public string? ClosedAt { get; set; }
    }

    /// <summary>
    /// Bound from SELECT * on Devices. Dapper leaves the initial value of any property whose column
    /// is absent, so WarehouseId defaults to 1 and the port to 4567. IsActive and the HTTP flag are
    /// integers tested against zero.
    /// </summary>
    private sealed class DeviceRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string? DeviceKey { get; set; }
        public long WarehouseId { get; set; } = 1;
        public long? QuickLayoutId { get; set; }
        public string? ReceiptPrefix { get; set; }
        public long? DefaultPartyId { get; set; }
        public long? CashAccountId { get; set; }
        public long? CardAccountId { get; set; }
        public string? FiscalMode { get; set; }
        public string? PavoSerialNumber { get; set; }
        public string? PavoIpAddress { get; set; }
        public long PavoUseHttp { get; set; }
        public long PavoPort { get; set; } = 4567;
        public long IsActive { get; set; }
    }

    /// <summary>
    /// Flag columns are integers compared with zero; MaxDiscountPercent is converted to decimal for
    /// the DTOs.
    /// </summary>
    private sealed class CashierRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string? PinHash { get; set; }
        public string? PinSalt { get; set; }
        public string? Role { get; set; }
        public long? WarehouseId { get; set; }
        public long CanApplyDiscount { get; set; }
        public double MaxDiscountPercent { get; set; }
        public long CanSwitchPartner { get; set; }
        public long CanSellOnCredit { get; set; }
        public long IsActive { get; set; }
    }

    /// <summary>
    /// Shape of the GetItemsAsync product query; UnitCode, UnitName and CategoryName come from LEFT
    /// JOINs and may be null.
    /// </summary>
    private sealed class ProductRow
    {
        public long Id { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; } = "";
        public long UnitId { get; set; }
        public string? UnitCode { get; set; }
        public string? UnitName { get; set; }
        public double VatRate { get; set; }
        public long? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public double SalePrice { get; set; }
        public long PriceIncludesVat { get; set; }
    }
}
