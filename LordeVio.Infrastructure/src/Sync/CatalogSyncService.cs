using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Data;

namespace LordeVio.Infrastructure.Sync;

public sealed class CatalogSyncService
{
    private readonly IKernelApiClient _api;
    private readonly ILocalCatalogStore _catalogStore;
    private readonly ISettingsStore _settingsStore;
    private readonly CachedQuickScreenStore _quickScreenCache;
    private readonly CachedCashierStore _cashierCache;
    private readonly CachedTerminalConfigStore _terminalConfigCache;

    public CatalogSyncService(
        IKernelApiClient api,
        ILocalCatalogStore catalogStore,
        ISettingsStore settingsStore,
        CachedQuickScreenStore quickScreenCache,
        CachedCashierStore cashierCache,
        CachedTerminalConfigStore terminalConfigCache)
    {
        _api = api;
        _catalogStore = catalogStore;
        _settingsStore = settingsStore;
        _quickScreenCache = quickScreenCache;
        _cashierCache = cashierCache;
        _terminalConfigCache = terminalConfigCache;
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Keeps locally set fields the server does not provide; each save below reloads first.
        var settings = _settingsStore.Load();   // var olanı koru (ör. DefaultWarehouse, WalkInPartner)
        try
        {
            // Bu şubenin terminal/cihaz yapılandırması.
            var myTerminal = await _api.GetMyTerminalAsync(ct);
            if (myTerminal is not null)
            {
                await _terminalConfigCache.SaveAsync(new CachedTerminalConfig(
                    myTerminal.Name, myTerminal.ReceiptPrefix, myTerminal.FiscalMode,
                    myTerminal.PavoSerialNumber, myTerminal.PavoIpAddress, myTerminal.PavoUseHttp,
                    myTerminal.PavoPort, myTerminal.WarehouseId, myTerminal.WarehouseName,
                    myTerminal.DefaultPartnerId, myTerminal.DefaultPartnerName, true,
                    myTerminal.Id), ct);

                // Depoyu şubenin kendi terminalinden al.
                if (settings.DefaultWarehouseId != (myTerminal.WarehouseId ?? "") ||
                    settings.DefaultWarehouseName != (myTerminal.WarehouseName ?? ""))
                {
                    // Reloaded just before the save, so a write another worker made since the start
                    // of this run is kept.
                    settings = _settingsStore.Load();
                    settings.DefaultWarehouseId = myTerminal.WarehouseId ?? "";
                    settings.DefaultWarehouseName = myTerminal.WarehouseName ?? "";
                    _settingsStore.Save(settings);
                }
            }
            else
            {
                // Terminal tanımı yoksa yerel bağlantıyı pasifleştir.
                await _terminalConfigCache.MarkInactiveAsync(ct);
            }
        }
        catch { /* sessiz geç */ }

        // Tartılı birim kodları (IsWeighed işaretlemesi için).
        var weighedCodes = new HashSet<string>(settings.WeighedUnitCodes, StringComparer.OrdinalIgnoreCase);

        // Load catalog from kernel
        var kernelItems = await _api.GetItemsAsync(null, ct);

        // Inventory balance from kernel (warehouse-level) → current stock per code.
        // Depo tanımlı değilse boş sözlük.
        var stock = string.IsNullOrWhiteSpace(settings.DefaultWarehouseId)
            ? new Dictionary<string, decimal>()
            : await _api.GetInventoryAsync(settings.DefaultWarehouseId, ct);

        var products = kernelItems.Select(i => new Core.Domain.Product
        {
            ProductId = i.ProductId,
            Name = i.Name,
            Id2 = i.Id2,
            UnitId = i.UnitId,
            UnitCode = i.UnitCode,
            UnitName = i.UnitName,
            VatRateId = i.VatRateId,
            VatRate = i.VatRate,
            CategoryId = i.CategoryId,
            CategoryName = i.CategoryName,
            IsWeighed = weighedCodes.Contains(i.UnitCode),
            DefaultPrice = i.DefaultPrice,
            Active = i.Active,
            Barcodes = i.Barcodes
        }).ToList();

        // Replaces the whole local catalog, so items missing from the server response disappear
        // locally.
        await _catalogStore.ReplaceAllAsync(products, ct);

        // Perakende (walk-in) müşterisi
        try
        {
            var walkInPartner = await _api.GetWalkInPartnerAsync(ct);
            if (!string.IsNullOrEmpty(walkInPartner.Id))
            {
                if (walkInPartner.Id != settings.WalkInPartnerId || walkInPartner.Name != settings.WalkInPartnerName)
                {
                    settings = _settingsStore.Load();
                    settings.WalkInPartnerId = walkInPartner.Id;
                    settings.WalkInPartnerName = walkInPartner.Name;
                    _settingsStore.Save(settings);
                }
            }
        }
        catch { }

        // Satış politikası — 0 fiyatlı satış ve onay kuralları.
        try
        {
            var policy = await _api.GetSalePolicyAsync(ct);
            // Reloads before applying the policy so saves made earlier in this run are not
            // overwritten by a stale copy.
            settings = _settingsStore.Load();
            settings.AllowZeroPriceSale = policy.AllowZeroPriceSale;
            settings.RequireApprovalForZeroPrice = policy.RequireApprovalForZeroPrice;
            settings.RequirePriceForUnpricedProducts = policy.RequirePriceForUnpricedProducts;
            _settingsStore.Save(settings);
        }
        catch { }  // mevcut ayarlar geçerli kalır

        // Hızlı satış ekranı düzeni ve kasiyerler — depoya göre; yerel önbelleğe yazılır.
        if (!string.IsNullOrWhiteSpace(settings.DefaultWarehouseId))
        {
            try
            {
                var layout = await _api.GetQuickScreenLayoutAsync(settings.DefaultWarehouseId, ct);
                await _quickScreenCache.SaveAsync(settings.DefaultWarehouseId, layout, ct);
            }
            catch { }  // offline/henüz ayarlanmamış
            try  // kasiyerler ağdan gelir
            {
                var cashiers = await _api.GetCashiersAsync(settings.DefaultWarehouseId, ct);
                await _cashierCache.ReplaceListAsync(settings.DefaultWarehouseId, cashiers, ct);
            }
            catch { }  // offline'da önbellekteki liste kullanılır
        }

        // Bu turun ayarlarını diske tekrar oku + senkron zamanını damga vur.
        settings = _settingsStore.Load();
        // Round-trip "O" format keeps the UTC kind and full precision when parsed back.
        settings.LastSyncedAtUtc = DateTime.UtcNow.ToString("O");
        _settingsStore.Save(settings);
    }
}
