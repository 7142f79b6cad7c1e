/*
 * Exercises device login by key against the back-office database. A known key returns the device
 * name and stores this machine's id and a LastSeen time on the device row. An unknown key gives
 * 401 and an inactive device 403. A key written in lordevio.ini replaces the one passed in, and
 * concurrent settings loads and saves never lose the stored DeviceKey.
 */
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Settings;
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
        // The ini file is removed in finally so that later tests do not log in with this key.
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

    [Fact]
    public async Task Settings_loaded_while_other_stores_save_keep_the_device_key()
    {
        using var t = new BackOfficeTerminal();

        // Several stores, as start-up, SyncWorker and CatalogSyncService load and save at once.
        var keys = await Task.WhenAll(Enumerable.Range(0, 8).Select(i => Task.Run(() =>
        {
            // Eight threads each run 2000 load-change-save cycles on their own store. Each save
            // writes a new LastOnlineAtUtc, so every cycle really rewrites the file.
            var store = new JsonSettingsStore();
            var seen = new List<string>();
            for (var n = 0; n < 2000; n++)
            {
                var s = store.Load();
                seen.Add(s.DeviceKey);
                s.LastOnlineAtUtc = $"{i}-{n}";
                store.Save(s);
            }
            return seen;
        })));

        // All 16000 reads must have seen the same key; any read that lost it adds a second
        // distinct value.
        Assert.Equal([DemoDeviceKey], keys.SelectMany(k => k).Distinct());
    }
}
