/*
 * Holds the observable state of the checkout screen: cart totals, payment input, partner search,
 * fiscal-device status, quick-screen buttons and scale readings. Each private field marked
 * [ObservableProperty] is turned by the CommunityToolkit.Mvvm source generator into a public
 * property that raises change notifications when its value changes, so bound controls refresh.
 */
using LordeVio.Core.Domain;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace LordeVio.App.ViewModels;

public sealed partial class CheckoutViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The generated property name is the field name with its first letter capitalized, so
    /// creditDetailRow is exposed as CreditDetailRow.
    /// </summary>
    [ObservableProperty]
    private CreditSaleRow? creditDetailRow;

    [ObservableProperty]
    private string syncStatusText = "";

    [ObservableProperty]
    private string partnerDisplayName = "";

    [ObservableProperty]
    private bool isPartnerPickerOpen;

    [ObservableProperty]
    private string partnerSearchText = "";

    [ObservableProperty]
    private bool isPartnerSearching;

    [ObservableProperty]
    private string partnerSearchStatusText = "";

    [ObservableProperty]
    private bool isPartnerSearchKeyboardOpen;

    /// <summary>
    /// A change here also raises CanExecuteChanged on ManualSyncCommand, so anything bound to that
    /// command re-queries whether it can run as syncing starts or stops.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ManualSyncCommand))]
    private bool isManualSyncing;

    [ObservableProperty]
    private CartLineViewModel? lastAddedLine;

    [ObservableProperty]
    private string searchText = "";

    /// <summary>
    /// Nullable, so a missing reading stays distinct from a weight of 0.
    /// </summary>
    [ObservableProperty]
    private decimal? liveWeight;

    [ObservableProperty]
    private Product? pendingWeighedProduct;

    [ObservableProperty]
    private decimal subtotal;

    [ObservableProperty]
    private decimal vatTotal;

    [ObservableProperty]
    private decimal grandTotal;

    [ObservableProperty]
    private decimal grandTotalBeforeDiscount;

    [ObservableProperty]
    private decimal discountAmount;

    [ObservableProperty]
    private bool isPaymentOpen;

    [ObservableProperty]
    private PaymentMethod selectedPaymentMethod;

    [ObservableProperty]
    private string cashTenderedText = "";

    [ObservableProperty]
    private decimal cashTendered;

    [ObservableProperty]
    private decimal changeDue;

    /// <summary>
    /// Declared nullable but starts as an empty string, so readers must treat both null and "" as
    /// no error.
    /// </summary>
    [ObservableProperty]
    private string? lastFiscalError = "";

    [ObservableProperty]
    private bool isFiscalOutcomeUnknown;

    [ObservableProperty]
    private bool isAwaitingFiscalDevice;

    [ObservableProperty]
    private bool isSuspendedListOpen;

    [ObservableProperty]
    private bool isMoreMenuOpen;

    [ObservableProperty]
    private int activeQuickScreenGroupIndex;

    /// <summary>
    /// Starts as an empty array rather than null, so bindings can enumerate it before any buttons
    /// are assigned.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<QuickScreenButtonUi> activeQuickScreenButtons =
        Array.Empty<QuickScreenButtonUi>();

    [ObservableProperty]
    private bool isQuickScreenLoading;

    [ObservableProperty]
    private bool isScaleSimulating;

    [ObservableProperty]
    private decimal cartDiscountRate;
}
