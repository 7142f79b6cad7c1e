/*
 * Holds in-memory state for one POS session: the device token and name, the active cashier and
 * their permissions, the open shift ids, and a device id kept on disk. The device part and the
 * cashier part are set and cleared independently. ClearCashier also clears both shift ids.
 * IsDeviceConnected and IsCashierActive depend only on Token and CashierId being non-null.
 */
using System.Text.Json;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Shared;

namespace LordeVio.Infrastructure.Settings
{
    public sealed class SessionContext : ISessionContext
    {
        private static string DeviceFilePath => PosPaths.DeviceFilePath;

        public string? Token { get; private set; }
        public string? DeviceName { get; private set; }
        public bool IsDeviceConnected => Token != null;
        /// <summary>
        /// Read once in the constructor; it never changes for the life of the instance.
        /// </summary>
        public string DeviceId { get; }

        public string? CashierId { get; private set; }
        public string? CashierName { get; private set; }
        public string? CashierRole { get; private set; }
        public bool IsCashierActive => CashierId != null;

        public bool CanApplyDiscount { get; private set; }
        public decimal MaxDiscountPercent { get; private set; }

        public long? OpenShiftId { get; set; }
        public string? OpenShiftId2 { get; set; }

        public bool CanSwitchPartner { get; private set; }
        public bool CanSellOnCredit { get; private set; }

        /// <summary>
        /// Construction reads, and may write, the device file, so creating an instance does file
        /// I/O.
        /// </summary>
        public SessionContext()
        {
            DeviceId = LoadOrCreateDeviceId();
        }

        public void SetDeviceSession(string token, string deviceName)
        {
            Token = token;
            DeviceName = deviceName;
        }

        public void ClearDeviceSession()
        {
            Token = null;
            DeviceName = null;
        }

        /// <summary>
        /// Permissions default to denied: a call with only id, name and role allows no discount,
        /// sets a maximum of 0, and allows no partner switch and no credit sale.
        /// </summary>
        public void SetCashier(string cashierId, string cashierName, string role, bool canApplyDiscount = false, decimal maxDiscountPercent = 0m, bool canSwitchPartner = false, bool canSellOnCredit = false)
        {
            CashierId = cashierId;
            CashierName = cashierName;
            CashierRole = role;
            CanApplyDiscount = canApplyDiscount;
            MaxDiscountPercent = maxDiscountPercent;
            CanSwitchPartner = canSwitchPartner;
            CanSellOnCredit = canSellOnCredit;
        }

        public void ClearCashier()
        {
            CashierId = null;
            CashierName = null;
            CashierRole = null;
            CanApplyDiscount = false;
            MaxDiscountPercent = 0;
            CanSwitchPartner = false;
            CanSellOnCredit = false;
            // SetCashier never touches the shift ids; only this method resets them.
            OpenShiftId = null;
            OpenShiftId2 = null;
        }

        /// <summary>
        /// Returns the stored id when the file holds a non-blank one. Otherwise it creates "pos-"
        /// plus a new GUID and tries to save it. Read and write errors are ignored. If the write
        /// fails, the id lasts only for this instance, and a later construction creates another.
        /// </summary>
        private static string LoadOrCreateDeviceId()
        {
            try
            {
                if (File.Exists(DeviceFilePath))
                {
                    var json = File.ReadAllText(DeviceFilePath);
                    var data = JsonSerializer.Deserialize<DeviceFile>(json);
                    if (!string.IsNullOrWhiteSpace(data?.DeviceId))
                        return data!.DeviceId;
                }
            }
            catch
            {
            }

            var newId = $"pos-{Guid.NewGuid()}";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DeviceFilePath)!);
                File.WriteAllText(DeviceFilePath, JsonSerializer.Serialize(new DeviceFile(newId)));
            }
            catch
            {
            }
            return newId;
        }

        /// <summary>
        /// The record's single property sets the JSON shape, an object with one DeviceId field.
        /// </summary>
        private sealed record DeviceFile(string DeviceId);
    }
}
