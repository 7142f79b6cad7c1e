using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.App.Navigation;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Data;

namespace LordeVio.App.ViewModels;

public sealed partial class ShiftOpenViewModel : ViewModelBase
{
    private readonly ShiftStore shiftStore;
    private readonly ISyncQueue syncQueue;
    private readonly ISessionContext session;
    private readonly INavigationService navigation;

    [ObservableProperty]
    private decimal _openingCash;

    public string CashierName => session.CashierName ?? "";

    public ShiftOpenViewModel(
        ShiftStore shiftStore,
        ISyncQueue syncQueue,
        ISessionContext session,
        INavigationService navigation)
    {
        this.shiftStore = shiftStore;
        this.syncQueue = syncQueue;
        this.session = session;
        this.navigation = navigation;
    }

    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        // IsBusy is reset in finally on both success and failure.
        IsBusy = true;
        // Clearing the previous error keeps a stale failure from showing after a retry.
        ErrorMessage = null;
        try
        {
            // The server-facing id combines the device id with a UTC timestamp to the millisecond,
            // e.g. "POS-7-20240101120000123"; two opens within the same millisecond on one device
            // would collide.
            // A retry after a failed queue reuses the shift the first attempt opened locally.
            var shiftId2 = session.OpenShiftId2 ?? $"POS-{session.DeviceId}-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
            var shiftId = session.OpenShiftId ?? await shiftStore.OpenShiftAsync(
                session.CashierId,
                session.CashierName,
                session.DeviceId,
                OpeningCash,
                shiftId2,
                CancellationToken.None);

            // Both ids are stored on the session only after the local shift is created, so closing
            // can find them later.
            session.OpenShiftId = shiftId;
            session.OpenShiftId2 = shiftId2;

            // backend'e shift açılış bilgisini queue'ya ekle
            var payload = JsonSerializer.Serialize(new
            {
                shiftId = shiftId2,
                deviceId = session.DeviceId,
                cashierId = session.CashierId,
                cashierName = session.CashierName,
                openingCash = OpeningCash,
                openedAt = DateTime.UtcNow.ToString("O")
            });
            // The server-facing id doubles as the queue key, so each open is queued under its own
            // key.
            await syncQueue.EnqueueAsync(
                "PosShiftOpen", "POST", "/api/pos-shifts", payload, shiftId2, CancellationToken.None);

            navigation.NavigateTo<CheckoutViewModel>();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Vardiya açılamadı: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
