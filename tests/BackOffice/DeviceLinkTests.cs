using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Shared;
using LordeVio.Licensing;
using LordeVio.Stubs;
using LordeVio.Tests.Shared;
using static LordeVio.Stubs.BackOfficeDemoDb;

namespace LordeVio.Tests.BackOffice;

public class DeviceLinkTests
{
    [Fact]
    public async Task Known_key_links_the_device_and_records_the_machine()
    {
        using var t = new BackOfficeTerminal();

        var result = await t.Api.DeviceLoginAsync(SecondDeviceKey, default);

        Assert.Equal(SecondDeviceName, result.DeviceName);
        Assert.Equal(LordeVioLicense.MachineId, t.BackOfficeScalar<string>("SELECT MachineId FROM Devices WHERE Id=@SecondDeviceId", new { SecondDeviceId }));
        Assert.NotNull(t.BackOfficeScalar<string?>("SELECT LastSeen FROM Devices WHERE Id=@SecondDeviceId", new { SecondDeviceId }));
    }

    [Fact]
    public async Task Unknown_key_is_401_and_inactive_device_is_403()
    {
        using var t = new BackOfficeTerminal();

        var unknown = await Assert.ThrowsAsync<KernelApiException>(() => t.Api.DeviceLoginAsync("9.yok", default));
        Assert.Equal((401, "INVALID_DEVICE_KEY"), (unknown.StatusCode, unknown.ErrorCode));

        t.BackOffice("UPDATE Devices SET IsActive=0 WHERE Id=@SecondDeviceId", new { SecondDeviceId });
        var inactive = await Assert.ThrowsAsync<KernelApiException>(() => t.Api.DeviceLoginAsync(SecondDeviceKey, default));
        Assert.Equal(403, inactive.StatusCode);
    }

    [Fact]
    public async Task Key_in_lordevio_ini_wins_over_the_typed_key()
    {
        using var t = new BackOfficeTerminal();
        File.WriteAllText(PosPaths.IniPath, $"[Device]\nDeviceKey={SecondDeviceKey}\n");
        try
        {
            var result = await t.Api.DeviceLoginAsync(DemoDeviceKey, default);

            Assert.Equal(SecondDeviceName, result.DeviceName);
        }
        finally
        {
            File.Delete(PosPaths.IniPath);
        }
    }
}
