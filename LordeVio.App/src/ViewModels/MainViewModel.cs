using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.App.Navigation;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Sync;

namespace LordeVio.App.ViewModels;

/// <summary>
/// Ana pencerenin içeriği: gezinme servisinin o anki ekranı ve senkron kuyruğundan gelen oturum sorunları.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    private readonly INavigationService _navigation;

    [ObservableProperty] private object? _currentViewModel;

    public MainViewModel(INavigationService navigation, ISettingsStore settingsStore, SyncWorker syncWorker)
    {
        _navigation = navigation;
        _navigation.CurrentViewModelChanged += OnCurrentViewModelChanged;
        // SessionProblem arka plan iş parçacığında gelir; bağlı özellik arayüz iş parçacığında değişir.
        syncWorker.SessionProblem += (_, message) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ErrorMessage = "Senkron durdu: " + message);

        if (string.IsNullOrWhiteSpace(settingsStore.Load().DeviceKey))
            _navigation.NavigateTo<DeviceSetupViewModel>();
        else
            _navigation.NavigateTo<CashierSelectViewModel>();
    }

    private void OnCurrentViewModelChanged(object? sender, EventArgs e)
    {
        // Ayrılan ekran zamanlayıcılarını ve olay aboneliklerini bırakır.
        var left = CurrentViewModel;
        CurrentViewModel = _navigation.CurrentViewModel;
        if (!ReferenceEquals(left, CurrentViewModel) && left is IDisposable disposable)
            disposable.Dispose();
    }

    [RelayCommand]
    private void DismissError() => ErrorMessage = null;
}
