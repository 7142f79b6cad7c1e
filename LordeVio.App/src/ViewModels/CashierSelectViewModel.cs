using LordeVio.App.Navigation;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;

namespace LordeVio.App.ViewModels;

public sealed partial class CashierSelectViewModel : ViewModelBase, IDisposable
{
    private readonly IKernelApiClient _api;
    private readonly ISettingsStore _settingsStore;
    private readonly ISessionContext _session;
    private readonly INavigationService _navigation;
    private readonly ShiftStore _shiftStore;
    private readonly CachedCashierStore _cashierCache;
    private readonly AppLifetime _appLifetime;
    private readonly ConnectivityState _connectivityState;
    private readonly CustomerDisplayState _customerDisplay;
    private readonly CachedTerminalConfigStore _terminalConfigCache;
    private readonly CatalogSyncService _catalogSync;
    private CancellationTokenSource? _revealCts;
    private readonly DispatcherTimer _statusTimer;
    private bool _timerHooked;
    private bool _backgroundRefreshing;

    public CashierSelectViewModel(IKernelApiClient api, ISettingsStore settingsStore, ISessionContext session,
        INavigationService navigation, ShiftStore shiftStore, CachedCashierStore cashierCache, AppLifetime appLifetime,
        ConnectivityState connectivityState, CustomerDisplayState customerDisplay,
        CachedTerminalConfigStore terminalConfigCache, CatalogSyncService catalogSync)
    {
        _api = api;
        _settingsStore = settingsStore;
        _session = session;
        _navigation = navigation;
        _shiftStore = shiftStore;
        _cashierCache = cashierCache;
        _appLifetime = appLifetime;
        _connectivityState = connectivityState;
        _customerDisplay = customerDisplay;
        _terminalConfigCache = terminalConfigCache;
        _catalogSync = catalogSync;
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
    }

    public ObservableCollection<CashierDto> Cashiers { get; } = new();

    [ObservableProperty] private CashierDto? _selectedCashier;
    [ObservableProperty] private string _pin = "";
    /// <summary>
    /// What's actually bound to the PIN row/display: every character is a bullet except the last one
    /// typed, which is flashed for half a second (a real PIN pad convention — the PIN itself still lives in
    /// <see cref="Pin"/>, only this display string is masked).
    /// </summary>
    [ObservableProperty] private string _displayPin = "";
    [ObservableProperty] private bool _isOffline;
    [ObservableProperty] private bool _isOnline = true;
    /// <summary>
    /// Live "Son Senkron" readout — derived from PosSettings.LastSyncedAtUtc via <see cref="RelativeTimeFormatter"/>.
    /// </summary>
    [ObservableProperty] private string _syncStatusText = "";
    /// <summary>
    /// "Son Bağlantı" — last moment this terminal confirmed it could reach the kernel, read the same way
    /// <see cref="SyncStatusText"/> is: straight off <c>PosSettings</c>.
    /// </summary>
    [ObservableProperty] private string _lastOnlineText = "";
    /// <summary>
    /// Set whenever the terminal is deactivated, not yet bound to a terminal, or has no warehouse —
    /// suppresses the background cashier refresh and makes the manual sync re-check the terminal
    /// configuration before loading again.
    /// </summary>
    [ObservableProperty] private bool _isTerminalDeactivated;
    /// <summary>
    /// True while the bottom-right sync button is mid-refresh — the button stays in the same place,
    /// only its enabled state changes (see <c>CanManualSync</c> below) rather than the app navigating
    /// to a separate spinner screen mid-use.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ManualSyncCommand))]
    private bool _isManualSyncing;

    public string WarehouseName => _settingsStore.Load().DefaultWarehouseName;

    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        IsOffline = false;
        IsTerminalDeactivated = false;
        // Clear whatever a previous cashier left on the customer display.
        _customerDisplay.Clear();
        RefreshConnectivityStatus();
        _connectivityState.Changed -= OnConnectivityChanged;
        _connectivityState.Changed += OnConnectivityChanged;
        if (!_timerHooked)
        {
            _timerHooked = true;
            _statusTimer.Tick += async (_, _) =>
            {
                RefreshConnectivityStatus();
                // Periodic idle refresh — picks up roster changes made after this screen's first
                // LoadAsync, without ever touching a list someone is actively tapping.
                await RefreshCashiersInBackgroundAsync();
            };
        }
        _statusTimer.Start();

        var config = await _terminalConfigCache.GetAsync(CancellationToken.None);
        if (config is null || !config.Active || string.IsNullOrWhiteSpace(config.WarehouseId))
        {
            // No usable terminal → warehouse binding, or a terminal deactivated by the kernel —
            // each surfaced as its own message. Cashiers are never fetched before a terminal +
            // warehouse assignment exists, otherwise a brand-new device would show "no cashiers
            // defined" rather than its real prerequisite.
            IsTerminalDeactivated = true;
            ErrorMessage = config is not null && !config.Active
                ? "Bu terminal yönetim panelinden pasifleştirildi — kasiyer girişi bu cihazda durduruldu. Yeniden aktifleştirildiğinde sağ alttaki senkron düğmesine basıp devam edebilirsiniz."
                : config is null
                    ? "Bu cihaz henüz backoffice'te bir POS Terminaline bağlanmamış — Ayarlar > POS Ayarları > Terminaller'den bu cihaz anahtarını bir terminale ve depoya atayın. Atandıktan sonra sağ alttaki senkron düğmesine basıp devam edebilirsiniz."
                    : "Bu terminale henüz bir depo atanmamış — Ayarlar > POS Ayarları > Terminaller'den bir depo seçin. Atandıktan sonra sağ alttaki senkron düğmesine basıp devam edebilirsiniz.";
            IsBusy = false;
            return;
        }

        try { await LoadCashiersAsync(); }
        finally { IsBusy = false; }
    }

    private async Task LoadCashiersAsync()
    {
        ErrorMessage = null;
        IsOffline = false;
        var settings = _settingsStore.Load();
        var warehouseId = settings.DefaultWarehouseId;

        try
        {
            await EnsureDeviceSessionAsync();
            var cashiers = await _api.GetCashiersAsync(warehouseId);
            await _cashierCache.ReplaceListAsync(warehouseId, cashiers);
            Cashiers.Clear();
            foreach (var c in cashiers) Cashiers.Add(c);
            if (Cashiers.Count == 0)
                ErrorMessage = NoCashierMessage;
        }
        catch (KernelApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch
        {
            // KernelApiException has its own user-facing message already; anything else
            // (timeout, no connection, etc.) falls back to the local cache instead.
            await LoadFromCacheAsync(warehouseId);
        }
    }

    private void OnConnectivityChanged()
    {
        // ConnectivityState fires from a worker thread (Task.Run) — dispatch before touching bound properties.
        System.Windows.Application.Current?.Dispatcher.Invoke(RefreshConnectivityStatus);
    }

    private void RefreshConnectivityStatus()
    {
        IsOnline = _connectivityState.IsOnline;
        var settings = _settingsStore.Load();
        SyncStatusText = "Son Senkron: " + RelativeTimeFormatter.Format(settings.LastSyncedAtUtc);
        LastOnlineText = "Son Bağlantı: " + RelativeTimeFormatter.Format(settings.LastOnlineAtUtc);
    }

    /// <summary>
    /// Detaches the connectivity subscription and stops the status timer, so a later visit to this
    /// screen doesn't double up on them.
    /// </summary>
    public void Deactivate()
    {
        _connectivityState.Changed -= OnConnectivityChanged;
        _statusTimer.Stop();
    }

    public void Dispose() => Deactivate();

    /// <summary>
    /// Requires IsBusy = false, no cashier already selected, no PIN typed — a background refresh must
    /// never yank the screen out from under someone actively using it, and gets silently skipped (not
    /// deferred, just this one tick) if busy. Swallows all errors: the foreground LoadCashiersAsync
    /// path already owns user-facing error display, this is purely a passive keep-warm.
    /// </summary>
    private async Task RefreshCashiersInBackgroundAsync()
    {
        if (_backgroundRefreshing || IsBusy || IsManualSyncing || IsTerminalDeactivated || SelectedCashier is not null || Pin.Length > 0)
            return;

        _backgroundRefreshing = true;
        try
        {
            var settings = _settingsStore.Load();
            var warehouseId = settings.DefaultWarehouseId;
            await EnsureDeviceSessionAsync();
            var cashiers = await _api.GetCashiersAsync(warehouseId);

            // Re-check before touching anything — the admin may have selected a cashier (or started
            // typing) while the request above was in flight, and that still counts as "in use".
            if (SelectedCashier is not null || Pin.Length > 0)
                return;

            await _cashierCache.ReplaceListAsync(warehouseId, cashiers);
            // Only touch the collection when the returned list actually differs — needlessly rebuilding it
            // resets the ListBox's selection/scroll for nothing every time there is no real roster change.
            if (ListFingerprint(cashiers) != ListFingerprint(Cashiers))
            {
                Cashiers.Clear();
                foreach (var c in cashiers) Cashiers.Add(c);
            }
            IsOffline = false;
            ErrorMessage = Cashiers.Count == 0 ? NoCashierMessage : null;
        }
        catch
        {
            // Silent — already on screen from the previous successful load, nothing new to surface here.
        }
        finally
        {
            _backgroundRefreshing = false;
        }
    }

    /// <summary>
    /// Content-fingerprint of a roster list by "Id:Name" — used to detect whether a refreshed list
    /// actually differs from the one on screen.
    /// </summary>
    internal static string ListFingerprint(IEnumerable<CashierDto> items)
        => string.Join("|", items.Select(c => c.Id + ":" + c.Name));

    private async Task LoadFromCacheAsync(string warehouseId)
    {
        var cached = await _cashierCache.GetListAsync(warehouseId);
        Cashiers.Clear();
        foreach (var c in cached) Cashiers.Add(c);
        IsOffline = true;
        ErrorMessage = Cashiers.Count > 0
            ? "Veritabanına ulaşılamadı — son bilinen kasiyer listesi (yerel kayıt) gösteriliyor."
            : "Veritabanına ulaşılamadı ve bu depo için yerelde kayıtlı kasiyer yok — cihaz en az bir kez veritabanına bağlıyken bu ekrana gelmeli.";
    }

    private async Task EnsureDeviceSessionAsync()
    {
        if (_session.IsDeviceConnected)
            return;
        var settings = _settingsStore.Load();
        var login = await _api.DeviceLoginAsync(settings.DeviceKey);
        _session.SetDeviceSession(login.Token, login.DeviceName);
    }

    /// <summary>
    /// Throws only the database's own answer (KernelApiException, e.g. a revoked device key), which
    /// must not lead to an offline login; any other failure is treated by the caller like "no
    /// connection", and the offline path itself copes with a missing device session.
    /// </summary>
    private async Task<bool> TryEnsureDeviceSessionAsync()
    {
        try { await EnsureDeviceSessionAsync(); return true; }
        catch (Exception ex) when (ex is not KernelApiException) { return false; }
    }

    /// <summary>
    /// UNAUTHORIZED (the JWT itself), SESSION_REVOKED (the kernel's per-device session record) and
    /// DEVICE_KEY_REVOKED all mean "this session token is dead, re-login" — anything else is a real
    /// business-level answer (wrong PIN, inactive cashier, etc.) and must not clear the session.
    /// </summary>
    private static bool IsDeviceSessionError(string? errorCode)
        => errorCode == "UNAUTHORIZED" || errorCode == "SESSION_REVOKED" || errorCode == "DEVICE_KEY_REVOKED";

    [RelayCommand]
    private void SelectCashier(CashierDto cashier)
    {
        SelectedCashier = cashier;
        ResetPin();
        ErrorMessage = null;
    }

    [RelayCommand]
    private void CancelPinEntry()
    {
        SelectedCashier = null;
        ResetPin();
    }

    private void ResetPin()
    {
        _revealCts?.Cancel();
        Pin = "";
        DisplayPin = "";
    }

    private void RevealLastDigitTemporarily()
    {
        _revealCts?.Cancel();
        var cts = new CancellationTokenSource();
        _revealCts = cts;
        UpdateDisplayPin(revealLast: true);

        _ = HideLastDigitAfterDelayAsync(cts.Token);
    }

    private async Task HideLastDigitAfterDelayAsync(CancellationToken token)
    {
        try { await Task.Delay(500, token); }
        catch (TaskCanceledException) { return; }

        if (!token.IsCancellationRequested)
            UpdateDisplayPin(revealLast: false);
    }

    private void UpdateDisplayPin(bool revealLast)
    {
        if (Pin.Length == 0)
        {
            DisplayPin = "";
            return;
        }

        var masked = new string('•', revealLast ? Pin.Length - 1 : Pin.Length);
        var last = revealLast ? Pin[^1].ToString() : "";
        DisplayPin = masked + last;
    }

    [RelayCommand]
    private void OpenSettings() => _navigation.NavigateTo<SettingsViewModel>();

    private bool CanManualSync() => !IsManualSyncing;

    /// <summary>
    /// Clicking this again while a refresh is still running just gets ignored (CanExecute goes false).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManualSync))]
    private async Task ManualSyncAsync()
    {
        IsManualSyncing = true;
        try
        {
            await _catalogSync.RefreshAsync(CancellationToken.None);
        }
        catch
        {
            // best-effort, same as every other background sync — a failure just means whatever's on
            // screen right now has nothing new to show, not an error condition to surface here.
        }
        finally
        {
            // Refresh the status strip right away rather than leaving the timestamp stale until
            // the next LoadAsync.
            RefreshConnectivityStatus();
            IsManualSyncing = false;
        }

        // Re-pull whatever this screen itself depends on now that the refresh above has pulled fresh
        // kernel data.
        if (!IsTerminalDeactivated)
        {
            // Only when no cashier is mid-PIN-entry, so the list isn't rebuilt under someone using it.
            if (SelectedCashier is null)
                await LoadCashiersAsync();
        }
        else
        {
            // A terminal that has since been activated or bound to a warehouse clears its own
            // notice here and gets a real LoadAsync re-entry.
            var config = await _terminalConfigCache.GetAsync(CancellationToken.None);
            if (config is not null && config.Active && !string.IsNullOrWhiteSpace(config.WarehouseId))
                _ = LoadAsync();
        }
    }

    [RelayCommand]
    private void Exit() => _appLifetime.RequestExit();

    [RelayCommand]
    private void AppendDigit(string digit)
    {
        Pin += digit;
        RevealLastDigitTemporarily();
    }

    [RelayCommand]
    private void Backspace()
    {
        if (Pin.Length == 0) return;
        Pin = Pin[..^1];
        _revealCts?.Cancel();
        UpdateDisplayPin(revealLast: false);
    }

    [RelayCommand]
    private async Task SubmitPinAsync()
    {
        if (SelectedCashier is null || Pin.Length == 0) return;
        IsBusy = true;
        ErrorMessage = null;

        var warehouseId = _settingsStore.Load().DefaultWarehouseId;
        try
        {
            CashierAuthResult? authResult = null;

            // There may be no device session yet (fresh launch, or an expired one). PIN verification
            // itself needs one, so try to establish one on demand.
            var hasSession = _session.IsDeviceConnected || await TryEnsureDeviceSessionAsync();
            if (hasSession)
            {
                try
                {
                    authResult = await _api.VerifyCashierPinAsync(SelectedCashier.Id, Pin, warehouseId);
                    await _cashierCache.SavePinHashAsync(warehouseId, SelectedCashier.Id, HashPin(SelectedCashier.Id, Pin), authResult.CanApplyDiscount, authResult.MaxDiscountPercent, authResult.CanSwitchPartner, authResult.CanSellOnCredit);
                }
                catch (KernelApiException exAuth) when (IsDeviceSessionError(exAuth.ErrorCode))
                {
                    // A dead or revoked session isn't a wrong PIN, but the database did answer, so
                    // there is no offline login either: drop it and show the answer; the next
                    // attempt re-establishes the session.
                    _session.ClearDeviceSession();
                    throw;
                }
                catch (KernelApiException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Network/timeout — fall through to local verification below.
                }
            }

            if (authResult is null)
            {
                var localHash = await _cashierCache.GetPinHashAsync(warehouseId, SelectedCashier.Id);
                if (localHash is null || localHash != HashPin(SelectedCashier.Id, Pin))
                {
                    ErrorMessage = "Veritabanına ulaşılamadı ve PIN bu cihazda yerelde doğrulanamadı — kasiyer önce en az bir kez veritabanı bağlıyken giriş yapmış olmalı.";
                    ResetPin();
                    return;
                }

                // Flags come from the last-known-good online answer (stored as CachedCashierAuth), not a
                // hardcoded guess — losing the kernel mid-shift and re-entering here offline must not
                // silently downgrade a cashier's effective permissions from what their real role allows.
                var cached = await _cashierCache.GetOfflineAuthAsync(warehouseId, SelectedCashier.Id);
                // Without a cached answer, fall back to the plain cashier role rather than a broader one.
                authResult = new CashierAuthResult(
                    SelectedCashier.Id,
                    SelectedCashier.Name,
                    cached?.Role ?? "cashier",
                    cached?.CanApplyDiscount ?? false,
                    cached?.MaxDiscountPercent ?? 0m,
                    cached?.CanSwitchPartner ?? false,
                    cached?.CanSellOnCredit ?? false);
                IsOffline = true;
            }

            _session.SetCashier(authResult.CashierId, authResult.Name, authResult.Role, authResult.CanApplyDiscount, authResult.MaxDiscountPercent, authResult.CanSwitchPartner, authResult.CanSellOnCredit);

            // Check for an already-open shift for this device (crash recovery / restart) before
            // asking the cashier to open a new one.
            var currentShift = await _shiftStore.GetOpenShiftAsync(_session.DeviceId);
            if (currentShift is not null)
            {
                _session.OpenShiftId = currentShift.Id;
                _session.OpenShiftId2 = currentShift.Id2;
                _navigation.NavigateTo<CheckoutViewModel>();
            }
            else
            {
                _navigation.NavigateTo<ShiftOpenViewModel>();
            }
        }
        catch (KernelApiException ex)
        {
            ErrorMessage = ex.Message;
            ResetPin();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Beklenmeyen bir hata oluştu: " + ex.Message;
            ResetPin();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Tied to this specific device AND cashier — a pin_hash cached on one POS terminal
    /// must not be verifiable on another.
    /// </summary>
    private string HashPin(string cashierId, string pin)
    {
        var input = $"{_session.DeviceId}:{cashierId}:{pin}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }

    private const string NoCashierMessage =
        "Bu depoda yetkili kasiyer tanımlanmamış — kernel panelindeki Kasiyerler ekranından bir tane ekleyin.";
}
