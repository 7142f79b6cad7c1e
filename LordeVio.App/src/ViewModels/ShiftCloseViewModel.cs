using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.App.Navigation;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Data;

namespace LordeVio.App.ViewModels;

public sealed partial class ShiftCloseViewModel : ViewModelBase
{
    private readonly ShiftStore shiftStore;
    private readonly ISyncQueue syncQueue;
    private readonly ISessionContext session;
    private readonly INavigationService navigation;

    [ObservableProperty]
    private decimal _openingCash;

    [ObservableProperty]
    private decimal _expectedCash;

    [ObservableProperty]
    private decimal _countedCash;

    /// <summary>
    /// Kasa farkı onayı için tekrar yazılan sayılan tutar
    /// </summary>
    [ObservableProperty]
    private string _confirmationInput = "";

    [ObservableProperty]
    private bool _hasDiscrepancy;

    public decimal Discrepancy => CountedCash - ExpectedCash;

    public ShiftCloseViewModel(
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

    /// <summary>
    /// Şu anki shift bilgisini çeker
    /// </summary>
    public async Task InitializeAsync()
    {
        // With no open shift the amounts stay at zero.
        if (session.OpenShiftId is not { } shiftId)
        {
            return;
        }

        OpeningCash = await shiftStore.GetOpeningCashAsync(shiftId, CancellationToken.None);
        ExpectedCash = await shiftStore.GetShiftCashBalanceAsync(shiftId, OpeningCash, CancellationToken.None);
        // The count starts equal to the expected balance, so by default there is no discrepancy to
        // confirm.
        CountedCash = ExpectedCash;
    }

    [RelayCommand]
    private void Cancel()
    {
        navigation.NavigateTo<CheckoutViewModel>();
    }

    [RelayCommand]
    private async Task CloseShiftAsync()
    {
        if (session.OpenShiftId is not { } shiftId)
        {
            return;
        }

        // HasDiscrepancy is refreshed only when CountedCash changes, so it reflects the last count
        // entered against the ExpectedCash loaded at initialization.
        if (HasDiscrepancy)
        {
            // The typed confirmation must match the counted amount formatted with two decimals
            // under the current culture, so 1250.5 must be typed as "1250.50" (or "1250,50" under
            // a Turkish culture); only surrounding spaces are forgiven.
            var expected = CountedCash.ToString("0.00");
            var typed = ConfirmationInput.Trim();
            if (!string.Equals(typed, expected, StringComparison.Ordinal))
            {
                ErrorMessage = "Kasa farkı var — devam etmek için sayılan tutarı tekrar yazarak onaylayın.";
                return;
            }
        }

        IsBusy = true;
        try
        {
            // The local close is written before the sync entry is queued; if queuing throws, the
            // shift is already closed locally and the error message is shown.
            await shiftStore.CloseShiftAsync(shiftId, CountedCash, ExpectedCash, CancellationToken.None);

            var closePayload = JsonSerializer.Serialize(new
            {
                closingCash = CountedCash,
                expectedCash = ExpectedCash,
                closedAt = DateTime.UtcNow.ToString("O")
            });
            // Without a stored OpenShiftId2 the route and idempotency key fall back to "unknown-"
            // plus the local id, e.g. "unknown-42".
            var shiftId2 = session.OpenShiftId2 ?? $"unknown-{shiftId}";
            await syncQueue.EnqueueAsync(
                "PosShiftClose",
                "PUT",
                $"/api/pos-shifts/by-id2/{shiftId2}/close",
                closePayload,
                $"close-{shiftId2}",
                CancellationToken.None);

            // oturumu temizle; CashierSelect'e dön
            session.ClearCashier();
            navigation.NavigateTo<CashierSelectViewModel>();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Vardiya kapatılamadı: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnCountedCashChanged(decimal value)
    {
        OnPropertyChanged(nameof(Discrepancy));
        // Differences of a cent or less in either direction do not count as a discrepancy, so
        // 100.00 counted against 99.99 expected needs no confirmation.
        HasDiscrepancy = Math.Abs(Discrepancy) > 0.01m;
    }
}
