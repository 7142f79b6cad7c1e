using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.App.Navigation;
using LordeVio.Core.Abstractions;
using LordeVio.Core.Domain;
using LordeVio.Infrastructure.Data;

namespace LordeVio.App.ViewModels;

/// <summary>
/// Gün sonu raporu: bu cihazın bugün açılan vardiyalarının toplamları.
/// </summary>
public sealed partial class EndOfDayReportViewModel : ViewModelBase
{
    private readonly ShiftStore _shiftStore;
    private readonly ISessionContext _session;
    private readonly INavigationService _navigation;

    public EndOfDayReportViewModel(ShiftStore shiftStore, ISessionContext session, INavigationService navigation)
    {
        _shiftStore = shiftStore;
        _session = session;
        _navigation = navigation;
    }

    [ObservableProperty] private EndOfDaySummary? _summary;

    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Today is the local date. Without a device session, the device id is passed as an
            // empty string.
            Summary = await _shiftStore.GetEndOfDaySummaryAsync(
                DateOnly.FromDateTime(DateTime.Now), _session.DeviceId ?? "", CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Summary is not cleared on failure, so a previously loaded summary stays visible
            // beside the error.
            ErrorMessage = "Gün sonu raporu yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Back() => _navigation.NavigateTo<CheckoutViewModel>();
}
