/*
 * Checks the cashier side of the back-office API against the demo database. It lists a warehouse's
 * cashiers, verifies a PIN online, and stores the list plus a PIN hash in the cashier cache for
 * offline login. It also checks each way the PIN check refuses.
 */
using System.Security.Cryptography;
using System.Text;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Shared;
using LordeVio.Tests.Shared;
using static LordeVio.Stubs.BackOfficeDemoDb;

namespace LordeVio.Tests.BackOffice;

public class CashierLoginTests
{
    /// <summary>
    /// The API takes ids as strings, so the demo warehouse id is converted once here.
    /// </summary>
    private static readonly string Wh = WarehouseId.ToString();

    [Fact]
    public async Task Cashier_list_and_pin_check_feed_the_offline_login()
    {
        using var t = new BackOfficeTerminal();
        var list = await t.Api.GetCashiersAsync(Wh, default);
        Assert.Equal([(ManagerName, "manager"), (CashierName, "cashier")], list.Select(c => (c.Name, c.Assignments[0].Role)));

        // As CashierSelectViewModel.SubmitPinAsync: verify online, then keep a device-bound hash.
        var auth = await t.Api.VerifyCashierPinAsync(ManagerId.ToString(), ManagerPin, Wh, default);
        Assert.Equal(("manager", true, ManagerMaxDiscount, true), (auth.Role, auth.CanApplyDiscount, auth.MaxDiscountPercent, auth.CanSellOnCredit));
        await t.CashierCache.ReplaceListAsync(Wh, list);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"dev-1:{auth.CashierId}:{ManagerPin}")));
        await t.CashierCache.SavePinHashAsync(Wh, auth.CashierId, hash, auth.CanApplyDiscount, auth.MaxDiscountPercent, auth.CanSwitchPartner, auth.CanSellOnCredit);
        // The next catalog sync replaces the list again.
        await t.CashierCache.ReplaceListAsync(Wh, await t.Api.GetCashiersAsync(Wh, default));

        // A second ReplaceListAsync must not wipe the saved PIN hash or the offline permissions;
        // the next two asserts fail if it does.
        Assert.Equal([ManagerName, CashierName], (await t.CashierCache.GetListAsync(Wh)).Select(c => c.Name));
        Assert.Equal(hash, await t.CashierCache.GetPinHashAsync(Wh, auth.CashierId));
        Assert.Equal(new("manager", true, ManagerMaxDiscount, true, true), await t.CashierCache.GetOfflineAuthAsync(Wh, auth.CashierId));
    }

    [Fact]
    public async Task Pin_check_refuses_wrong_pin_other_warehouse_and_missing_pin()
    {
        using var t = new BackOfficeTerminal();
        t.BackOffice("INSERT INTO Warehouses(Id, Name) VALUES (2, 'Şube')");
        // Cashier 3 has a valid PIN but belongs to warehouse 2. Cashier 4 is in warehouse 1 but
        // has no PIN hash or salt.
        t.BackOffice("INSERT INTO Cashiers(Id, Name, PinHash, PinSalt, WarehouseId) VALUES (3, 'Şube Kasiyeri', @hash, 's', 2), (4, 'PINsiz', NULL, NULL, 1)",
            new { hash = SharedDbKernelClient.HashPin("s", "1111") });

        async Task<(int, string)> Refused(long id, string pin)
        {
            var ex = await Assert.ThrowsAsync<KernelApiException>(() => t.Api.VerifyCashierPinAsync(id.ToString(), pin, Wh, default));
            return (ex.StatusCode, ex.ErrorCode);
        }

        // The refusals are 401 for a wrong PIN, 403 for a cashier of another warehouse, and 400
        // for a cashier with no PIN.
        Assert.Equal((401, "INVALID_PIN"), await Refused(CashierId, "0000"));
        Assert.Equal(403, (await Refused(3, "1111")).Item1);
        Assert.Equal(400, (await Refused(4, "1111")).Item1);
        // The list is filtered by warehouse too, so cashier 3 never appears for warehouse 1.
        Assert.DoesNotContain(await t.Api.GetCashiersAsync(Wh, default), c => c.Id == "3");
    }
}
