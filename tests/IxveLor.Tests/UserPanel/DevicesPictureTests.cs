/*
 * Feeds a device list from a LoopbackApi through LicenseApiClient into DevicesPicture. DeviceRows
 * marks which machine is this computer and works out each binding's action. SameComputerGroups
 * joins identities of one computer, and Placed gives each row its group index, primary flag and
 * count of other identities. A second test builds per-licence seat groups straight from licence
 * DTOs, checking ordering, dropping and truncation.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Tests.ApiClient;
using Syberio.Commands.User;
using Xunit;

namespace IxveLor.Tests.UserPanel;

[Collection("Connectivity")]
public class DevicesPictureTests
{
    private static readonly Guid ThisPc = Guid.NewGuid(), OtherPc = Guid.NewGuid(), OtherPcOldId = Guid.NewGuid();
    private static readonly Guid Walls = Guid.NewGuid(), Roofs = Guid.NewGuid(), Stairs = Guid.NewGuid();

    [Fact]
    public async Task Device_pool_from_the_server_shows_each_seat_with_the_action_it_offers_and_unbinds_through_the_licence_client()
    {
        // The JSON mixes enum casing ("member", "Own", "allowed"). It gives two ids for a computer
        // whose names differ only in case and a trailing space, and a duplicate binding whose
        // unbind value "3" is not a known name.
        using var server = new LoopbackApi()
            .On("GET /api/user/devices", (_, _) => (200, $$"""
                { "items": [
                  { "machineId": "{{OtherPcOldId}}", "name": "pc-2 ", "ownership": "member", "ownerDisplayName": "Ира", "lastSeenAt": "2026-10-01T00:00:00Z", "bindings": [] },
                  { "machineId": "{{ThisPc}}", "name": "PC-1", "ownership": "Own", "lastSeenAt": "2026-12-01T00:00:00Z",
                    "bindings": [ { "licenseId": "{{Walls}}", "productName": "Стены", "unbind": "Allowed" } ] },
                  { "machineId": "{{OtherPc}}", "name": "PC-2", "ownership": "Member", "ownerDisplayName": "Ира", "lastSeenAt": "2026-12-10T00:00:00Z",
                    "bindings": [ { "licenseId": "{{Walls}}", "productName": "Стены", "unbind": "allowed" },
                                  { "licenseId": "{{Roofs}}", "productName": "Кровли", "unbind": "CooldownActive", "unbindAllowedFrom": "2026-12-20T00:00:00Z" },
                                  { "licenseId": "{{Stairs}}", "productName": "Лестницы", "unbind": "NotAllowed" },
                                  { "licenseId": "{{Stairs}}", "productName": "Лестницы", "unbind": "3" } ] }
                ] }
                """))
            .On($"DELETE /api/user/licenses/{Walls}/machines/{OtherPc}", (_, _) => (204, null));
        var licenses = new LicenseApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));

        var devices = await licenses.GetAccountDevicesAsync();
        // Rows from the server data with ThisPc as this computer, then grouped, then placed.
        var placed = DevicesPicture.Placed(DevicesPicture.SameComputerGroups(DevicesPicture.DeviceRows(devices.Data!, ThisPc)));

        // The two identities of PC-2 stay together, the fresher first; this computer is its own group.
        Assert.Equal(new[] { (OtherPc, 0, true, 1), (OtherPcOldId, 0, false, 0), (ThisPc, 1, true, 0) },
            placed.Select(p => (p.Row.MachineId, p.GroupIndex, p.IsPrimary, p.OthersCount)));
        Assert.Equal(DeviceOwnership.Member, placed[0].Row.Ownership);

        // A seat in use here offers nothing; a seat bound elsewhere: unbind, wait, the owner's call, or nothing when unknown.
        var here = placed[2].Row.Bindings.Single();
        Assert.True(placed[2].Row.IsThisComputer);
        // The binding is marked Allowed, but it is in use on this computer, so no action is
        // offered.
        Assert.Equal(DeviceBindingAction.None, here.Action);
        var elsewhere = placed[0].Row.Bindings;
        // Allowed gives Unbind, CooldownActive gives WaitUntil and NotAllowed gives OwnerOnly. The
        // unknown "3" gives None.
        Assert.Equal(new[] { DeviceBindingAction.Unbind, DeviceBindingAction.WaitUntil, DeviceBindingAction.OwnerOnly, DeviceBindingAction.None },
            elsewhere.Select(b => b.Action));

        // The offered unbind frees that seat on that computer.
        var freed = await licenses.UnbindLicenseFromMachineAsync(elsewhere[0].LicenseId, elsewhere[0].MachineId);
        Assert.True(freed.IsSuccess);
        Assert.Contains($"DELETE /api/user/licenses/{Walls}/machines/{OtherPc} ", server.Log);
    }

    [Fact]
    public void Seats_per_licence_show_used_of_max_with_the_freshest_machines_and_drop_licences_with_nothing_in_use()
    {
        var assigned = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // One machine more than the ceiling, each assigned a day after the previous one, so "M"
        // plus the ceiling is the newest.
        var many = Enumerable.Range(0, DevicesPicture.AssignedMachinesCeiling + 1)
            .Select(i => new AssignedMachineDto { MachineId = Guid.NewGuid(), MachineName = "M" + i, AssignedAt = assigned.AddDays(i) })
            .ToList();
        // Кровли has nothing in use and is expected to be dropped. Балки is expected to come
        // before Стены.
        var groups = DevicesPicture.MachinesByLicense(new[]
        {
            new UserLicenseDto { LicenseId = Walls, ProductName = "Стены", MaxSeats = 3, UsedMachines = 2, AssignedMachines =
            {
                new AssignedMachineDto { MachineId = Guid.NewGuid(), MachineName = "old", AssignedAt = assigned },
                new AssignedMachineDto { MachineId = Guid.NewGuid(), MachineName = "seen", AssignedAt = assigned, LastSeenAt = assigned.AddDays(5) },
                new AssignedMachineDto { MachineId = null, MachineName = "no id", AssignedAt = assigned.AddDays(9) },
            } },
            new UserLicenseDto { LicenseId = Roofs, ProductName = "Кровли", MaxSeats = 5, UsedMachines = 0 },
            new UserLicenseDto { LicenseId = Stairs, ProductName = "Балки", MaxSeats = 300, UsedMachines = many.Count, AssignedMachines = many },
        });

        Assert.Equal(new[] { "Балки", "Стены" }, groups.Select(g => g.ProductName));
        var walls = groups[1];
        Assert.Equal((2, 3), (walls.UsedMachines, walls.MaxSeats));
        // The machine without an id is left out, and the one with a LastSeenAt comes before the
        // one only assigned.
        Assert.Equal(new[] { "seen", "old" }, walls.Machines.Select(m => m.Name));
        // Nothing was cut, so there is no note.
        Assert.Null(DevicesPicture.MachinesTruncatedNote(walls, k => k));

        var beams = groups[0];
        // Cut to the ceiling, keeping the newest first.
        Assert.Equal(DevicesPicture.AssignedMachinesCeiling, beams.Machines.Count);
        Assert.Equal("M" + DevicesPicture.AssignedMachinesCeiling, beams.Machines[0].Name);
        // The note fills the format with the shown count and the total, for example "N of N+1".
        Assert.Equal($"{DevicesPicture.AssignedMachinesCeiling} of {many.Count}",
            DevicesPicture.MachinesTruncatedNote(beams, _ => "{0} of {1}"));
    }
}
