/*
 * Handles the credit (veresiye) collection panel, the partner picker, the choice of partner for a
 * sale, the saved cart draft, the sync status label and the discount preview, all on one checkout
 * view model. OpenCreditCollection clears the panel and opens the picker in credit mode.
 * SelectPartner then loads that partner's open receipts, and selection changes keep the selected
 * remaining total and the prefilled amount in step. ConfirmCreditCollectionAsync posts the
 * collection under a kept collection id, records a shift cash movement and reloads the list. In
 * sale mode the picker instead sets a partner override, which ResolveSalePartnerAsync ranks above
 * the terminal default and the cached walk-in partner. Two dispatcher timers run in the
 * background: a 20-second status refresh and an 800 ms debounced save of the cart draft.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.Core.Abstractions;
using LordeVio.Core.Domain;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Hardware.Fiscal;
using LordeVio.Infrastructure.Sync;

namespace LordeVio.App.ViewModels;

/// <summary>
/// Checkout ekranı — sepet, barkod/arama, ödeme, top-screen gezinmesi.
/// </summary>
public sealed partial class CheckoutViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Called by OpenCreditCollection before the picker opens, so the last partner's rows, amounts
    /// and messages are gone. It also drops the pending collection id, so the next confirm builds a
    /// fresh one.
    /// </summary>
    private void ResetCreditCollection()
    {
        CreditSales.Clear();
        CreditPartnerId = null;
        CreditPartnerName = "";
        CreditTotalRemaining = 0m;
        CreditSelectedRemaining = 0m;
        CollectionMethod = PaymentMethod.Cash;
        CollectionAmountText = "";
        CollectionError = null;
        CollectionSuccess = null;
        CreditDetailRow = null;
        _pendingCollectionId2 = null;
    }

    /// <summary>
    /// Rebuilds the panel from the server's view of one partner's open credit receipts. The
    /// optional message is shown during the load and set again at the end, because
    /// OnCreditSelectionChanged clears CollectionSuccess while the rows are rebuilt.
    /// </summary>
    private async Task LoadCreditAccountAsync(string partnerId, string? successMessage = null)
    {
        IsCreditLoading = true;
        CollectionError = null;
        CollectionSuccess = successMessage;
        try
        {
            // When this call throws, the partner fields and rows keep what they held before, and
            // only CollectionError changes.
            var account = await _api.GetCreditSalesAsync(partnerId);
            CreditPartnerId = account.PartnerId;
            CreditPartnerName = account.PartnerName;
            CreditTotalRemaining = account.TotalRemaining;
            CreditSales.Clear();
            foreach (var sale in account.Sales)
            {
                var row = new CreditSaleRow(sale);
                // Each row reports its own IsSelected changes here, so toggling any row recomputes
                // the selected total and the prefilled amount.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(CreditSaleRow.IsSelected)) OnCreditSelectionChanged();
                };
                CreditSales.Add(row);
            }
            // The detail pane shows the first receipt by default, or nothing when the partner has
            // no open receipts.
            CreditDetailRow = CreditSales.FirstOrDefault();
            // Run once after the rebuild so the selected total matches whatever selection the new
            // rows start with. With no rows this gives 0 and an empty amount.
            OnCreditSelectionChanged();
            // Restored here because the selection recalculation just above sets CollectionSuccess
            // to null.
            CollectionSuccess = successMessage;
        }
        catch (Exception ex)
        {
            CollectionError = "Veresiye fişleri alınamadı: " + ex.Message;
        }
        finally
        {
            IsCreditLoading = false;
        }
    }

    [RelayCommand]
    private void ToggleCreditSale(CreditSaleRow? row)
    {
        // Ignored while a load or post is running, so the selection cannot change under an
        // in-flight request.
        if (row is null || IsCreditLoading) return;
        row.IsSelected = !row.IsSelected;
        CreditDetailRow = row;
    }

    [RelayCommand]
    private void SelectAllCreditSales()
    {
        // Works as select-all/deselect-all: with 3 rows and 1 selected, all become selected; with
        // all 3 selected, all are cleared. An empty list does nothing.
        var anyUnselected = CreditSales.Any(r => !r.IsSelected);
        // Each assignment fires the row handler, so the selected total is recomputed once per row
        // that actually changes.
        foreach (var row in CreditSales) row.IsSelected = anyUnselected;
    }

    private void OnCreditSelectionChanged()
    {
        // Sums Remaining over the selected receipts. For example, selected receipts with 100 and
        // 50 left give 150.
        CreditSelectedRemaining = CreditSales.Where(r => r.IsSelected).Sum(r => r.Sale.Remaining);
        // A changed selection is a different collection, so the kept id is dropped and the next
        // confirm gets a new one.
        _pendingCollectionId2 = null;
        CollectionSuccess = null;
        // Prefills the full selected remaining with at most two decimals and no trailing zeros, in
        // invariant format: 150.50 becomes "150.5" and 200.00 becomes "200". A zero total leaves
        // the field empty.
        CollectionAmountText = CreditSelectedRemaining > 0
            ? CreditSelectedRemaining.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        // Marks the amount as prefilled, so the first keypad press replaces it instead of
        // appending to it.
        _collectionAmountIsPrefilled = CreditSelectedRemaining > 0;
    }

    [RelayCommand]
    private void SelectCollectionCash() => CollectionMethod = PaymentMethod.Cash;

    [RelayCommand]
    private void SelectCollectionCard() => CollectionMethod = PaymentMethod.Card;

    [RelayCommand]
    private void AppendCollectionDigit(string digit)
    {
        // After a prefill, the first digit starts a new amount: with "150.5" shown, pressing 4
        // gives "4".
        if (_collectionAmountIsPrefilled)
        {
            CollectionAmountText = "";
            _collectionAmountIsPrefilled = false;
        }
        // Allows only one decimal comma: "12," stays "12," when another comma is pressed.
        if (digit == "," && CollectionAmountText.Contains(',')) return;
        CollectionAmountText += digit;
    }

    [RelayCommand]
    private void BackspaceCollection()
    {
        // Backspace on a prefilled amount clears the whole value instead of trimming one
        // character.
        if (_collectionAmountIsPrefilled)
        {
            CollectionAmountText = "";
            _collectionAmountIsPrefilled = false;
            return;
        }
        // Drops the last character. Nothing happens on an empty field.
        if (CollectionAmountText.Length > 0) CollectionAmountText = CollectionAmountText[..^1];
    }

    [RelayCommand]
    private async Task ConfirmCreditCollectionAsync()
    {
        CollectionError = null;
        CollectionSuccess = null;
        // Validation runs in this order: a partner and at least one selected receipt, an amount
        // above zero, then an amount no larger than the selected remaining. With 150 selected,
        // entering 200 is rejected with that 150 shown in the message.
        var selected = CreditSales.Where(r => r.IsSelected).ToList();
        if (CreditPartnerId is null || selected.Count == 0)
        {
            CollectionError = "Ödenecek fiş(ler)i seçin.";
            return;
        }
        if (CollectionAmount <= 0)
        {
            CollectionError = "Tahsil edilecek tutarı girin.";
            return;
        }
        if (CollectionAmount > CreditSelectedRemaining)
        {
            CollectionError = $"Tutar seçili fişlerin kalanını ({CreditSelectedRemaining:#,0.00} TL) aşamaz.";
            return;
        }

        IsCreditLoading = true;
        try
        {
            // The id is kept when a post or the shift movement fails, so a retry sends the same
            // id. The server can then answer DUPLICATE instead of recording the collection twice.
            // A new id is built from the device id and the UTC time to the millisecond.
            _pendingCollectionId2 ??= $"COL-{_session.DeviceId}-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
            // Method and amount are captured once, so the post, the shift movement and the message
            // all use the same values.
            var method = CollectionMethod;
            var amount = CollectionAmount;

            CreditCollectionResult result;
            try
            {
                result = await _api.PostCreditCollectionAsync(new CreditCollectionRequest(
                    _pendingCollectionId2,
                    CreditPartnerId,
                    _session.CashierId ?? "",
                    _session.CashierName ?? "",
                    DateTime.UtcNow,
                    selected.Select(r => r.Sale.Id).ToList(),
                    method == PaymentMethod.Cash ? "Cash" : "Card",
                    amount));
            }
            catch (KernelApiException ex) when (ex.ErrorCode == "DUPLICATE")
            {
                // Aynı CollectionId daha önce işlendiyse yeniden hesaplatmayız — çift-yazım riski olmaz.
                result = new CreditCollectionResult(amount, Array.Empty<CreditAllocationDto>());
            }

            // A cash movement is written only while a shift is open, typed by cash or card. This
            // also runs after a DUPLICATE answer.
            if (_session.OpenShiftId is long shiftId)
            {
                var movementType = method == PaymentMethod.Cash ? CashMovementType.CreditCollectionCash : CashMovementType.CreditCollectionCard;
                await _shiftStore.AddCashMovementAsync(shiftId, movementType, amount, "Veresiye: " + CreditPartnerName);
            }

            // Cleared only after both the post and the shift movement succeeded. If
            // AddCashMovementAsync throws, the id survives for the retry.
            _pendingCollectionId2 = null;
            // Lists per-receipt allocations in the current culture's number format, for example "
            // — R1: 80.00 TL (kapandı), R2: 20.00 TL (kalan 30.00 TL)". A DUPLICATE answer has no
            // allocations, so no detail is added.
            var allocDetail = result.Allocations.Count == 0
                ? ""
                : " — " + string.Join(", ", result.Allocations.Select(a =>
                    a.Remaining > 0
                        ? $"{a.ReceiptNo}: {a.Amount:#,0.00} TL (kalan {a.Remaining:#,0.00} TL)"
                        : $"{a.ReceiptNo}: {a.Amount:#,0.00} TL (kapandı)"));
            var successMsg = $"{amount:#,0.00} TL {(method == PaymentMethod.Cash ? "nakit" : "kart")} tahsil edildi{allocDetail}";
            // Listeyi sunucudan yeniden çek (kapanan fişler biter, yarım fiş kalan
            // kalanı gösterir) + ne olduğunu panelde göster.
            IsCreditLoading = false;
            // The success message is passed into the reload because the reload sets
            // CollectionSuccess to its argument once the list is rebuilt. A message set before the
            // call would be overwritten.
            await LoadCreditAccountAsync(CreditPartnerId, successMsg);
        }
        catch (Exception ex)
        {
            // Reached for post errors other than DUPLICATE and for shift-store errors. The reload
            // reports its own failures through CollectionError.
            CollectionError = "Tahsilat kaydedilemedi: " + ex.Message;
        }
        finally
        {
            // Also covers the validation-free paths that throw before the reload turned loading
            // off.
            IsCreditLoading = false;
        }
    }

    /// <summary>
    /// Opens the credit-collection panel empty and the partner picker over it, so the cashier
    /// picks the customer whose open receipts are loaded (see SelectPartner).
    /// </summary>
    [RelayCommand]
    private void OpenCreditCollection()
    {
        // Reset comes first, so the panel is empty while the cashier picks a partner.
        ResetCreditCollection();
        IsCreditCollectionOpen = true;
        OpenPartnerPickerCore(PartnerPickerPurpose.CreditCollection);
    }

    [RelayCommand]
    private void CloseCreditCollection() => IsCreditCollectionOpen = false;

    /// <summary>
    /// Rows for the partner currently loaded in the credit panel. It is rebuilt on each load.
    /// </summary>
    public ObservableCollection<CreditSaleRow> CreditSales { get; } = new();

    /// <summary>
    /// Domain cart whose lines are mirrored into CartLines as view models. The draft restore fills
    /// both.
    /// </summary>
    private readonly Cart _cart = new();
    private IReadOnlyDictionary<string, bool> _weighedByProductId = new Dictionary<string, bool>();
    [ObservableProperty] private bool _isOnline = true;
    public ObservableCollection<PosPartnerOptionDto> PartnerSearchResults { get; } = new();
    /// <summary>
    /// Debounce for saving the draft: ScheduleCartDraftSave restarts it, so a save runs 800 ms
    /// after the last change.
    /// </summary>
    private readonly DispatcherTimer _cartDraftTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
    public ObservableCollection<CartLineViewModel> CartLines { get; } = new();
    public ObservableCollection<Product> SearchResults { get; } = new();
    public ObservableCollection<QuickScreenGroupDto> QuickScreenGroups { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ClearQuantityCommand))] private string _quantityMultiplierText = "";
    /// <summary>
    /// "Tutar" (true) vs "%" (false) — aktif iskonto girişi tutardan mı yüzdeden mi alınacak.
    /// </summary>
    [ObservableProperty] private bool _isDiscountAmountMode = true;
    public ObservableCollection<SuspendedSale> SuspendedSales { get; } = new();
    public ObservableCollection<PaymentEntry> Payments { get; } = new();
    public ObservableCollection<SaleHistoryEntry> HistorySales { get; } = new();
    /// <summary>
    /// Changing the history day re-evaluates whether NextHistoryDayCommand can run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(NextHistoryDayCommand))] private DateTime _historyDay = DateTime.Today;

    private readonly ILocalCatalogStore _catalogStore;
    private readonly IScaleService _scaleService;
    private readonly ISettingsStore _settingsStore;
    private readonly FiscalDeviceFactory _fiscalFactory;
    private readonly IReceiptTemplateStore _templateStore;
    private readonly IReceiptPrinter _printer;
    private readonly ISyncQueue _syncQueue;
    private readonly IKernelApiClient _api;
    private readonly ShiftStore _shiftStore;
    private readonly SuspendedSaleStore _suspendedSaleStore;
    private readonly ISessionContext _session;
    private readonly Navigation.INavigationService _navigation;
    private readonly CustomerDisplayState _customerDisplay;
    private readonly CachedQuickScreenStore _quickScreenCache;
    private readonly ConnectivityState _connectivityState;
    private readonly CachedTerminalConfigStore _terminalConfigCache;
    private readonly ReceiptSequenceStore _receiptSequence;
    private readonly CatalogSyncService _catalogSync;
    private readonly CartDraftStore _cartDraftStore;
    private readonly SaleHistoryStore _saleHistoryStore;
    private readonly DispatcherTimer _syncStatusTimer;
    private int _transientErrorToken;
    private bool _cashTenderedIsPrefilled;
    /// <summary>
    /// Same replace-on-first-key rule as the cash amount, applied to the credit collection amount.
    /// </summary>
    private bool _collectionAmountIsPrefilled;
    // Set by the partner picker; overrides the terminal's default partner for the next sale.
    private string? _selectedPartnerId;
    private string? _selectedPartnerName;
    /// <summary>
    /// Walk-in partner cached by ResolveSalePartnerAsync. Once it is filled, it is reused for the
    /// lifetime of this view model.
    /// </summary>
    private string? _walkInPartnerId;
    private string? _walkInPartnerName;
    /// <summary>
    /// Collection id kept across retries of one confirm. It is null when no collection is pending.
    /// </summary>
    private string? _pendingCollectionId2;
    /// <summary>
    /// Written by OpenPartnerPickerCore and read by SelectPartner to route the chosen partner.
    /// </summary>
    private PartnerPickerPurpose _partnerPickerPurpose;

    /// <summary>What a partner picked in the popup is for: the sale, or a credit collection.</summary>
    private enum PartnerPickerPurpose { Sale, CreditCollection }

    /// <summary>
    /// Stores the services, then starts the quick screen load, the partner label, the draft restore
    /// and the sync status without awaiting them. The constructor therefore returns before these
    /// finish.
    /// </summary>
    public CheckoutViewModel(
        ILocalCatalogStore catalogStore,
        IScaleService scaleService,
        ISettingsStore settingsStore,
        FiscalDeviceFactory fiscalFactory,
        IReceiptTemplateStore templateStore,
        IReceiptPrinter printer,
        ISyncQueue syncQueue,
        IKernelApiClient api,
        ShiftStore shiftStore,
        SuspendedSaleStore suspendedSaleStore,
        ISessionContext session,
        Navigation.INavigationService navigation,
        CustomerDisplayState customerDisplay,
        CachedQuickScreenStore quickScreenCache,
        ConnectivityState connectivityState,
        CachedTerminalConfigStore terminalConfigCache,
        ReceiptSequenceStore receiptSequence,
        CatalogSyncService catalogSync,
        CartDraftStore cartDraftStore,
        SaleHistoryStore saleHistoryStore)
    {
        _saleHistoryStore = saleHistoryStore;
        _navigation = navigation;
        _catalogStore = catalogStore;
        _scaleService = scaleService;
        _settingsStore = settingsStore;
        _fiscalFactory = fiscalFactory;
        _templateStore = templateStore;
        _printer = printer;
        _syncQueue = syncQueue;
        _api = api;
        _shiftStore = shiftStore;
        _suspendedSaleStore = suspendedSaleStore;
        _session = session;
        _customerDisplay = customerDisplay;
        _quickScreenCache = quickScreenCache;
        _connectivityState = connectivityState;
        _terminalConfigCache = terminalConfigCache;
        _receiptSequence = receiptSequence;
        _catalogSync = catalogSync;
        _cartDraftStore = cartDraftStore;

        _scaleService.WeightChanged += OnWeightChanged;
        LoadQuickScreenLayoutAsync();
        RefreshPartnerDisplayNameAsync();
        TryRestoreCartDraftAsync();
        RefreshSyncStatus();

        // Takes the current state once, then follows later changes through the Changed event.
        IsOnline = _connectivityState.IsOnline;
        _connectivityState.Changed += OnConnectivityChanged;
        // Every 20 seconds refreshes the sync label, the online flag and the partner label.
        _syncStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _syncStatusTimer.Tick += async (_, _) =>
        {
            RefreshSyncStatus();
            IsOnline = _connectivityState.IsOnline;
            // Cari bilgisi girişten sonra dolabildiğinden etiket periyodik olarak yenileniyor.
            await RefreshPartnerDisplayNameAsync();
        };
        _syncStatusTimer.Start();
        // The tick stops its own timer, so each scheduled save runs once. The save task is not
        // awaited.
        _cartDraftTimer.Tick += (_, _) =>
        {
            _cartDraftTimer.Stop();
            _ = _cartDraftStore.SaveAsync(_session.DeviceId, _cart, CartDiscountRate);
        };
    }

    /// <summary>
    /// Cari Değiştir butonu — bkz.
    /// <see cref="ISessionContext.CanSwitchPartner"/>.
    /// </summary>
    public bool CanSwitchPartner => _session.CanSwitchPartner;
    public bool CanSellOnCredit => _session.CanSellOnCredit;

    /// <summary>
    /// Marshals the update onto the UI thread. With no current application the flag is not updated.
    /// </summary>
    private void OnConnectivityChanged() =>
        App.Current?.Dispatcher.Invoke(() => IsOnline = _connectivityState.IsOnline);

    private void RefreshSyncStatus()
    {
        // Reads settings fresh on every call, so the label follows the latest recorded sync time.
        var settings = _settingsStore.Load();
        SyncStatusText = "Son Senkron: " + RelativeTimeFormatter.Format(settings.LastSyncedAtUtc);
    }

    /// <summary>
    /// Toolbar'daki etiketi satış icin gonderilecek carinin adiyla gunceller: secilmis cari varsa o,
    /// yoksa terminalin tanimli varsayilan carisi, sonra POS Ayarlari, son olarak online lookup.
    /// </summary>
    private async Task RefreshPartnerDisplayNameAsync()
    {
        // Uses the same resolution order as a sale, and shows a placeholder when the resolved
        // partner has no name.
        var terminalConfig = await _terminalConfigCache.GetAsync();
        var salePartner = await ResolveSalePartnerAsync(terminalConfig, _settingsStore.Load());
        var display = string.IsNullOrEmpty(salePartner.Name) ? "— senkronlanmadı —" : salePartner.Name;
        App.Current?.Dispatcher.Invoke(() => PartnerDisplayName = display);
    }

    /// <summary>
    /// Satışta kullanılacak cariyi çözer: popup ile seçilen cari, terminalde tanımlı varsayılan
    /// cari, POS Ayarlari'ndaki cari; hiçbiri yoksa sunucudan alınan varsayılan cari (önbelleğe alınır).
    /// </summary>
    private async Task<(string? Id, string? Name)> ResolveSalePartnerAsync(CachedTerminalConfig terminalConfig, PosSettings settings)
    {
        // Priority order: the picker override, then the terminal's default partner, then the
        // walk-in partner from settings or the server.
        if (!string.IsNullOrEmpty(_selectedPartnerId))
            return (_selectedPartnerId, _selectedPartnerName);
        if (!string.IsNullOrEmpty(terminalConfig?.DefaultPartnerId))
            return (terminalConfig.DefaultPartnerId, terminalConfig.DefaultPartnerName);

        // The walk-in partner is resolved only while the cache is empty. If the online lookup
        // returns nothing, both fields stay null and the next call tries again.
        if (string.IsNullOrEmpty(_walkInPartnerId))
        {
            if (!string.IsNullOrEmpty(settings.WalkInPartnerId))
            {
                _walkInPartnerId = settings.WalkInPartnerId;
                _walkInPartnerName = settings.WalkInPartnerName;
            }
            else
            {
                var walkIn = await TryGetWalkInPartnerAsync();
                _walkInPartnerId = walkIn?.Id;
                _walkInPartnerName = walkIn?.Name;
            }
        }
        return (_walkInPartnerId, _walkInPartnerName);
    }

    /// <summary>
    /// Popup ile seçilen cari override'ını temizler ve etiketi yeniler.
    /// </summary>
    private void ClearSelectedPartnerOverride()
    {
        // Does nothing when no override is set, so the label is not refreshed needlessly.
        if (_selectedPartnerId is null) return;
        _selectedPartnerId = null;
        _selectedPartnerName = null;
        // Started without awaiting, so the label updates after this method returns.
        RefreshPartnerDisplayNameAsync();
    }

    [RelayCommand]
    private Task OpenPartnerPickerAsync()
    {
        if (!CanSwitchPartner)
        {
            ShowTransientError("Cari değiştirme yetkiniz yok.");
            return Task.CompletedTask;
        }
        OpenPartnerPickerCore(PartnerPickerPurpose.Sale);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shared by sale partner picking and credit collection. Only the stored purpose differs, and
    /// the search starts empty with the keyboard closed.
    /// </summary>
    private void OpenPartnerPickerCore(PartnerPickerPurpose purpose)
    {
        _partnerPickerPurpose = purpose;
        PartnerSearchText = "";
        PartnerSearchResults.Clear();
        PartnerSearchStatusText = "Aramak için en az 3 karakter yazın.";
        IsPartnerPickerOpen = true;
        IsPartnerSearchKeyboardOpen = false;
    }

    [RelayCommand]
    private void ClosePartnerPicker()
    {
        // Leaves the purpose unchanged. Closing during credit collection leaves the panel open
        // with no partner loaded.
        IsPartnerPickerOpen = false;
        IsPartnerSearchKeyboardOpen = false;
        PartnerSearchResults.Clear();
    }

    [RelayCommand]
    private void TogglePartnerSearchKeyboard() => IsPartnerSearchKeyboardOpen = !IsPartnerSearchKeyboardOpen;

    [RelayCommand]
    private async Task SearchPartnersAsync()
    {
        // The query is trimmed first, so "ab " counts as two characters and is not searched.
        var query = PartnerSearchText.Trim();
        if (query.Length < 3)
        {
            PartnerSearchResults.Clear();
            PartnerSearchStatusText = "Aramak için en az 3 karakter yazın.";
            return;
        }

        var terminalConfig = await _terminalConfigCache.GetAsync();
        // The partner list is fetched per terminal, so searching needs a configured terminal id.
        if (string.IsNullOrEmpty(terminalConfig?.TerminalId))
        {
            ShowTransientError("Bu terminal henüz LanvelixKasa > Cihazlar ekranında tanımlanmamış — cari listesi alınamıyor.");
            return;
        }

        IsPartnerSearching = true;
        // Results are cleared before the request, so stale matches disappear while searching.
        PartnerSearchResults.Clear();
        PartnerSearchStatusText = "";
        try
        {
            var partners = await _api.GetTerminalPartnersAsync(terminalConfig.TerminalId, query);
            foreach (var p in partners) PartnerSearchResults.Add(p);
            if (partners.Count == 0) PartnerSearchStatusText = "Cari bulunamadı.";
        }
        catch (Exception ex)
        {
            // On failure the status text stays empty and the error is shown transiently instead.
            ShowTransientError("Cari listesi alınamadı: " + ex.Message);
        }
        finally
        {
            IsPartnerSearching = false;
        }
    }

    [RelayCommand]
    private void SelectPartner(PosPartnerOptionDto partner)
    {
        // In credit mode the sale override is left untouched. The pick only loads that partner's
        // receipts.
        if (_partnerPickerPurpose == PartnerPickerPurpose.CreditCollection)
        {
            IsPartnerPickerOpen = false;
            IsPartnerSearchKeyboardOpen = false;
            PartnerSearchResults.Clear();
            // Not awaited. LoadCreditAccountAsync reports its own failures through
            // CollectionError.
            _ = LoadCreditAccountAsync(partner.Id);
            return;
        }

        _selectedPartnerId = partner.Id;
        _selectedPartnerName = partner.Name;
        // The label first shows the name and code without a balance. The balance is added later
        // when the lookup succeeds.
        PartnerDisplayName = FormatPartnerDisplay(partner.Name, partner.Id2, null);
        IsPartnerPickerOpen = false;
        IsPartnerSearchKeyboardOpen = false;
        PartnerSearchResults.Clear();

        // The live balance is requested only while online.
        if (IsOnline) _ = RefreshLiveBalanceAsync(partner.Id, partner.Name, partner.Id2);
    }

    private async Task RefreshLiveBalanceAsync(string partnerId, string name, string? id2)
    {
        try
        {
            var balance = await _api.GetPartnerLiveBalanceAsync(partnerId);
            // A later pick or a finished sale may have replaced the partner meanwhile.
            if (_selectedPartnerId == partnerId) PartnerDisplayName = FormatPartnerDisplay(name, id2, balance);
        }
        catch
        {
            // The label keeps the name and code without a balance.
        }
    }

    /// <summary>
    /// Builds the label, for example ("Depo", "K7", 1234.5) gives "Depo (K7) — Bakiye: 1,234.50 ₺"
    /// in the current culture's format. A blank code omits the parentheses.
    /// </summary>
    private static string FormatPartnerDisplay(string name, string? id2, decimal? balance)
    {
        var nameCode = string.IsNullOrWhiteSpace(id2) ? name : $"{name} ({id2})";
        return balance.HasValue ? $"{nameCode} — Bakiye: {balance:N2} ₺" : nameCode;
    }

    private void ScheduleCartDraftSave()
    {
        // Stopping first restarts the debounce window on every change.
        _cartDraftTimer.Stop();
        // An emptied cart deletes the stored draft at once instead of saving an empty one.
        if (_cart.Lines.Count == 0)
        {
            _ = _cartDraftStore.ClearAsync(_session.DeviceId);
            return;
        }
        _cartDraftTimer.Start();
    }

    /// <summary>
    /// Uygulama açıldığında cihazın en son kaydedilen sepet taslağını geri yükler;
    /// sepet zaten doluysa dokunmaz (bkz. <see cref="CartDraftStore"/>).
    /// </summary>
    private async Task TryRestoreCartDraftAsync()
    {
        CartDraft? draft;
        // A failed draft load is ignored, and the cart starts empty.
        try { draft = await _cartDraftStore.LoadAsync(_session.DeviceId); }
        catch { return; }
        // Skips the restore when lines were already added before the load finished, so a live cart
        // is never overwritten.
        if (draft is null || _cart.Lines.Count > 0) return;

        // Domain lines are restored first, and the view models are then built from them, so both
        // collections line up.
        foreach (var draftLine in draft.Lines)
            _cart.Lines.Add(draftLine);

        foreach (var line in _cart.Lines)
        {
            CartLines.Add(CreateLineViewModel(line, line.Quantity));
        }

        LastAddedLine = CartLines.Count > 0 ? CartLines[^1] : null;
        CartDiscountRate = draft.CartDiscountRate;
        // Totals are recalculated after the discount rate is restored, so the rate is included.
        RecalculateTotals();
    }

    private bool CanManualSync() => !IsManualSyncing;

    [RelayCommand(CanExecute = nameof(CanManualSync))]
    private async Task ManualSyncAsync()
    {
        IsManualSyncing = true;
        try
        {
            // Errors are swallowed. The online flag is updated only when the refresh succeeds.
            await _catalogSync.RefreshAsync();
            IsOnline = _connectivityState.IsOnline;
        }
        catch
        {
            // Hata yutulur; buton finally sayesinde kilitli kalmaz, sonraki tetiklemede tekrar denenir.
        }
        finally
        {
            // The label is refreshed even after a failed sync.
            RefreshSyncStatus();
            IsManualSyncing = false;
        }
    }

    public string CashierName => _session.CashierName ?? "";

    /// <summary>Herhangi bir modal/eylem paneli acik mi — aciksa barkod girisi panelin
    /// kendi giris alanlariyla cakismasin diye kullaniliyor.</summary>
    public bool IsAnyOverlayOpen =>
        IsPaymentOpen || IsSuspendedListOpen || IsSalesHistoryOpen || IsCreditCollectionOpen || PendingWeighedProduct is not null
        || PendingZeroPriceProduct is not null || IsProductSearchOpen || IsMoreMenuOpen || IsDiscountOpen || IsPartnerPickerOpen;

    public string DiscountUnitSuffix => IsDiscountAmountMode ? " TL" : "%";

    [RelayCommand]
    private void OpenDiscount()
    {
        // A discount can only be opened on a non-empty cart.
        if (_cart.Lines.Count == 0) return;
        DiscountEntryText = "";
        RecalculateDiscountPreview();
        IsDiscountOpen = true;
    }

    [RelayCommand]
    private void AppendDiscountDigit(string digit)
    {
        // Allows only one decimal comma in the discount entry.
        if (digit == "," && DiscountEntryText.Contains(',')) return;
        DiscountEntryText += digit;
    }

    [RelayCommand]
    private void BackspaceDiscount()
    {
        if (DiscountEntryText.Length == 0) return;
        DiscountEntryText = DiscountEntryText[..^1];
    }

    [RelayCommand]
    private void ClearDiscount() => DiscountEntryText = "";

    /// <summary>
    /// "Tutar"/"%" toggle'i — girilen değer tutar↔yüzde olarak yeniden yorumlanır (örn. "5"
    /// Tutar modunda 5 TL, "%" modunda %5 olur).
    /// </summary>
    [RelayCommand]
    private void SetDiscountMode(string mode)
    {
        // Any mode string other than "amount" switches to percent. The entered text is kept and is
        // read in the new mode.
        IsDiscountAmountMode = mode == "amount";
    }

    /// <summary>
    /// Sepetin iskontosuz net (KDV hariç) ve brüt (KDV dahil) toplamı, 2 haneye yuvarlanmış.
    /// </summary>
    private (decimal net, decimal gross) GetUndiscountedTotals()
    {
        // Both sums are taken over full precision and rounded once at the end. For example, 2 ×
        // 10.00 at 20% VAT gives net 20.00 and gross 24.00.
        var net = _cart.Lines.Sum(l => l.Quantity * l.UnitPrice);
        var gross = _cart.Lines.Sum(l => l.Quantity * l.UnitPrice * (1 + l.VatRate / 100m));
        return (decimal.Round(net, 2, MidpointRounding.AwayFromZero), decimal.Round(gross, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Bkz. <see cref="DiscountEntryText"/> — girilen iskontonun yüzdesini ve net/brüt tutar
    /// etkisini önizler. Net ve brüt tutarlar aynı yüzdeyi kendi tabanları
    /// (<see cref="GetUndiscountedTotals"/>) üzerinden uygular.
    /// </summary>
    private void RecalculateDiscountPreview()
    {
        var (netTotal, vatIncludedTotal) = GetUndiscountedTotals();
        // The comma is turned into a dot so the invariant parse accepts keypad input: "12,5" reads
        // as 12.5. Text that fails to parse leaves the entry at 0, which gives a 0% rate.
        var raw = DiscountEntryText.Trim().Replace(',', '.');
        decimal entered = 0m;
        bool parsed = raw.Length > 0 && decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out entered);

        decimal rate;
        if (IsDiscountAmountMode)
        {
            // Tutar, KDV dahil toplam üzerinden yüzdeye çevrilir.
            rate = vatIncludedTotal > 0m ? Math.Clamp(entered / vatIncludedTotal * 100m, 0m, 100m) : 0m;
        }
        else
        {
            // In percent mode, 150 becomes 100 and a negative value becomes 0.
            rate = Math.Clamp(entered, 0m, 100m);
        }

        DiscountPreviewPercent = decimal.Round(rate, 2, MidpointRounding.AwayFromZero);
        // The same rate is applied to each base: 25% of net 20.00 is 5.00, and 25% of gross 24.00
        // is 6.00.
        DiscountPreviewNetAmount = decimal.Round(netTotal * rate / 100m, 2, MidpointRounding.AwayFromZero);
        DiscountPreviewGrossAmount = decimal.Round(vatIncludedTotal * rate / 100m, 2, MidpointRounding.AwayFromZero);
    }
}
