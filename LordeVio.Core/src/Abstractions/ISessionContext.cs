/*
 * Holds two separate layers of login state: the device session, set by SetDeviceSession and
 * ClearDeviceSession, and the current cashier with permissions, set by SetCashier and
 * ClearCashier. The open shift ids are the only members callers can write directly.
 */
namespace LordeVio.Core.Abstractions;

public interface ISessionContext
{
    string? Token { get; }
    string? DeviceName { get; }
    bool IsDeviceConnected { get; }
    string? DeviceId { get; }
    string? CashierId { get; }
    string? CashierName { get; }
    string? CashierRole { get; }
    bool IsCashierActive { get; }
    long? OpenShiftId { get; set; }

    /// <summary>
    /// A string shift id kept beside the numeric OpenShiftId; both can be set on their own.
    /// </summary>
    string? OpenShiftId2 { get; set; }
    bool CanApplyDiscount { get; }
    decimal MaxDiscountPercent { get; }
    bool CanSwitchPartner { get; }
    bool CanSellOnCredit { get; }

    void SetDeviceSession(string token, string deviceName);
    void ClearDeviceSession();

    /// <summary>
    /// Any permission left out arrives as false and the discount cap as 0, so a cashier gets no
    /// discount, partner switch or credit sale unless the caller passes them.
    /// </summary>
    void SetCashier(
        string cashierId,
        string cashierName,
        string role,
        bool canApplyDiscount = false,
        decimal maxDiscountPercent = 0,
        bool canSwitchPartner = false,
        bool canSellOnCredit = false);

    void ClearCashier();
}
