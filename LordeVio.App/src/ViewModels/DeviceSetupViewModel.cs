using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.App.Navigation;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Shared;
using LordeVio.Infrastructure.Sync;

namespace LordeVio.App.ViewModels;

/// <summary>
/// İlk kurulum: cihaz anahtarı girilir, LanvelixKasa veritabanına bağlanılır, sonra kasiyer seçimine geçilir.
/// </summary>
public sealed partial class DeviceSetupViewModel : ViewModelBase
{
    private readonly ISettingsStore _settingsStore;
    private readonly IKernelApiClient _api;
    private readonly ISessionContext _session;
    private readonly CatalogSyncService _catalogSync;
    private readonly INavigationService _navigation;
    private readonly AppLifetime _appLifetime;
    private readonly SharedDb _sharedDb;

    public DeviceSetupViewModel(ISettingsStore settingsStore, IKernelApiClient api, ISessionContext session,
        CatalogSyncService catalogSync, INavigationService navigation, AppLifetime appLifetime, SharedDb sharedDb)
    {
        _settingsStore = settingsStore;
        _api = api;
        _session = session;
        _catalogSync = catalogSync;
        _navigation = navigation;
        _appLifetime = appLifetime;
        _sharedDb = sharedDb;
    }

    [ObservableProperty] private string _deviceKey = "";
    [ObservableProperty] private string _connectionMessage = "";

    /// <summary>
    /// A key from the ini file takes precedence over the stored one. A message from an earlier
    /// attempt is cleared.
    /// </summary>
    public void Load()
    {
        DeviceKey = PosPaths.IniDeviceKey() ?? _settingsStore.Load().DeviceKey;
        ConnectionMessage = "";
    }

    /// <summary>
    /// SettingsViewModel.ConnectDeviceAsync ile aynı sıra: anahtar kaydedilir, giriş denenir, başarısızsa
    /// eski anahtar geri yazılır; başarılıysa kasiyer seçimine geçilir.
    /// </summary>
    [RelayCommand]
    private async Task ConnectAsync()
    {
        // Only the trimmed key is validated, saved and sent. The DeviceKey property keeps the text
        // as typed.
        var key = DeviceKey.Trim();
        if (key.Length == 0)
        {
            ConnectionMessage = "Cihaz anahtarı zorunludur.";
            return;
        }
        // Without a dot the key cannot be "id.secret", so it is rejected before anything is saved
        // or sent.
        if (!key.Contains('.'))
        {
            ConnectionMessage = "Cihaz anahtarı \"kimlik.gizli-anahtar\" biçiminde olmalıdır — LanvelixKasa > Cihazlar ekranından kopyalayın.";
            return;
        }

        IsBusy = true;
        ConnectionMessage = "Bağlanılıyor…";
        var settings = _settingsStore.Load();
        var oldKey = settings.DeviceKey;
        try
        {
            // The new key is saved before login. The catch block writes the previous key back if
            // login fails.
            settings.DeviceKey = key;
            _settingsStore.Save(settings);

            var result = await _api.DeviceLoginAsync(key, CancellationToken.None);
            _session.SetDeviceSession(result.Token, result.DeviceName);

            // A catalog refresh failure is ignored, so a successful login still moves on to
            // cashier selection.
            try { await _catalogSync.RefreshAsync(CancellationToken.None); }
            catch { }

            ConnectionMessage = $"Bağlantı başarılı: {result.DeviceName}";
            _navigation.NavigateTo<CashierSelectViewModel>();
        }
        catch (Exception ex)
        {
            // Reloaded so that settings saved in between survive. Only the key is rolled back.
            settings = _settingsStore.Load();
            settings.DeviceKey = oldKey;
            _settingsStore.Save(settings);

            ConnectionMessage = ex is KernelApiException
                ? ex.Message
                : $"Veritabanına ulaşılamadı ({_sharedDb.FilePath}) — lordevio.ini yolunu ve ağ bağlantısını kontrol edin.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Exit() => _appLifetime.RequestExit();
}
