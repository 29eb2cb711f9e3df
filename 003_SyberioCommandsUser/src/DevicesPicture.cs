using System.Globalization;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Licensing;

namespace Syberio.Commands.User;

/// <summary>
/// "Устройства" picture: the device pool, the assigned-machines list and the offline licenses of this account,
/// reduced for display. Every reduction here is DISPLAY ONLY and happens at read time; nothing is stored.
/// </summary>
public static class DevicesPicture
{
    /// <summary>Per-license ceiling on the assigned-machines list. This ceiling only trims what we paint;
    /// when it trims, the full count is kept as the total.</summary>
    public const int AssignedMachinesCeiling = 200;

    /// <summary>Soon-offline threshold for the "Офлайн режим" tile (see <see cref="OfflineSoon"/>).</summary>
    public const int OfflineSoonDays = 7;

    /// <summary>Parses the server's <c>ownership</c> string. Anything unknown, missing or numeric is
    /// <see cref="DeviceOwnership.Unknown"/>.</summary>
    public static DeviceOwnership ParseOwnership(string? value) =>
        Enum.TryParse(value, ignoreCase: true, out DeviceOwnership parsed) && Enum.IsDefined(parsed) && !IsNumeric(value)
            ? parsed
            : DeviceOwnership.Unknown;

    /// <summary>Parses the server's <c>unbind</c> string — the same contract as
    /// <see cref="ParseOwnership"/>.</summary>
    public static DeviceUnbind ParseUnbind(string? value) =>
        Enum.TryParse(value, ignoreCase: true, out DeviceUnbind parsed) && Enum.IsDefined(parsed) && !IsNumeric(value)
            ? parsed
            : DeviceUnbind.Unknown;

    // Enum.TryParse accepts a numeric STRING too. A server sending an unknown value as "3" mustn't silently
    // parse as a real one — unknown means Unknown, whatever form it takes.
    private static bool IsNumeric(string? value) => value is not null && value.Trim().All(char.IsDigit);

    /// <summary>
    /// The action a binding offers. <b>Not allowed</b> is always the owner's call. A binding on this computer
    /// offers no action here; on any other computer an allowed unbind is offered as <c>Unbind</c> and an
    /// active cooldown as <c>Wait</c>. Anything else offers nothing.
    /// </summary>
    public static DeviceBindingAction ActionFor(DeviceUnbind unbind, bool isThisComputer)
    {
        // NotAllowed is tested before the this-computer check, so an owner-only binding stays
        // OwnerOnly even on this computer, where every other state offers no action.
        if (unbind == DeviceUnbind.NotAllowed)
        {
            return DeviceBindingAction.OwnerOnly;
        }

        if (isThisComputer)
        {
            return DeviceBindingAction.None;
        }

        return unbind switch
        {
            DeviceUnbind.Allowed => DeviceBindingAction.Unbind,
            DeviceUnbind.CooldownActive => DeviceBindingAction.WaitUntil,
            _ => DeviceBindingAction.None,
        };
    }

    /// <summary>
    /// The device pool of this panel: every device on the account, one <see cref="DeviceRow"/> each, bindings
    /// expanded. <paramref name="thisMachineId"/> is the machine this runs on — <see langword="null"/> when it
    /// can't be identified, in which case no row is marked as this computer.
    /// </summary>
    public static IReadOnlyList<DeviceRow> DeviceRows(AccountDevicesDto devices, Guid? thisMachineId)
    {
        ArgumentNullException.ThrowIfNull(devices);
        return devices.Items
            .Select(d =>
            {
                // A null thisMachineId never matches, so when the machine cannot be identified no
                // row is marked as this computer.
                bool isThis = thisMachineId is { } id && id == d.MachineId;
                var bindings = d.Bindings.Select(b => new DeviceBindingRow(
                        b.LicenseId, d.MachineId, b.ProductName, b.PlanTier, b.BoundAt, b.UnbindAllowedFrom,
                        ActionFor(ParseUnbind(b.Unbind), isThis)))
                    .ToList();
                return new DeviceRow(d.MachineId, d.Name, d.OperatingSystem, d.LastSeenAt,
                    ParseOwnership(d.Ownership), d.OwnerDisplayName, isThis, bindings,
                    ParseUnbind(d.MachineUnbind), d.MachineUnbindAllowedFrom);
            })
            .ToList();
    }

    /// <summary>
    /// Groups a device pool into same-computer groups: rows whose <b>normalized computer name, ownership and
    /// owner name</b> match are taken as one computer. The primary is this computer when it is in the group,
    /// else the freshest identity (latest <see cref="DeviceRow.LastSeenAt"/>, never-seen rows last); the other
    /// identities follow, freshest first. Groups keep the order in which they were first met.
    /// </summary>
    public static IReadOnlyList<DeviceGroup> SameComputerGroups(IReadOnlyList<DeviceRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var groups = new List<List<DeviceRow>>();
        var index = new Dictionary<(string Name, DeviceOwnership Ownership, string Owner), List<DeviceRow>>();
        foreach (var row in rows)
        {
            // An unnamed device carries nothing to recognize it by, and the empty key is the one bucket
            // every such row would share. It stands alone — an unknown is never guessed at.
            if (string.IsNullOrWhiteSpace(row.Name))
            {
                groups.Add(new List<DeviceRow> { row });
                continue;
            }

            // The name is trimmed and upper-cased, so "pc-1 " and "PC-1" share a key. The owner
            // name is only trimmed, so case still separates owners. A null owner and an empty
            // owner land in the same key.
            var key = (row.Name.Trim().ToUpperInvariant(), row.Ownership, row.OwnerDisplayName?.Trim() ?? string.Empty);
            if (!index.TryGetValue(key, out var members))
            {
                members = new List<DeviceRow>();
                index[key] = members;
                // The group list and the index hold the same list instance, so later members added
                // through the index appear in the group. Groups are added only here, which keeps
                // them in order of first appearance.
                groups.Add(members);
            }

            members.Add(row);
        }

        return groups.Select(g =>
            {
                // A group with this computer in it always puts that row first. Otherwise the
                // freshest row is primary. DateTime.MinValue sorts never-seen rows last, and
                // because OrderByDescending is stable, a tie goes to the row met first.
                var primary = g.FirstOrDefault(r => r.IsThisComputer)
                              ?? g.OrderByDescending(r => r.LastSeenAt ?? DateTime.MinValue).First();
                // Rows are records with value equality, so excluding by reference drops only the
                // primary itself. A second identity with identical values still stays in Others.
                var others = g.Where(r => !ReferenceEquals(r, primary))
                              .OrderByDescending(r => r.LastSeenAt ?? DateTime.MinValue)
                              .ToList();
                return new DeviceGroup(primary, others);
            })
            .ToList();
    }

    /// <summary>
    /// Flattens groups into one vertical list — a group's identities are never split apart.
    /// <see cref="PlacedDeviceRow.GroupIndex"/> lets the UI alternate a per-group tint.
    /// </summary>
    public static IReadOnlyList<PlacedDeviceRow> Placed(IReadOnlyList<DeviceGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // The group's position becomes the GroupIndex of every row in it, and the primary always
        // comes before its others. For example, groups [A+B, C] become A(0, primary, 1), B(0),
        // C(1, primary, 0).
        return groups.SelectMany((g, index) => new[]
            {
                new PlacedDeviceRow(g.Primary, index, IsPrimary: true, OthersCount: g.Others.Count),
            }.Concat(g.Others.Select(o => new PlacedDeviceRow(o, index, IsPrimary: false, OthersCount: 0))))
            .ToList();
    }

    /// <summary>Non-null only when fewer machines are shown than the license's total. <c>{0}</c>/<c>{1}</c>
    /// fill the resx's "Devices_MachinesShownFirstFmt" with the shown count and the total.</summary>
    public static string? MachinesTruncatedNote(LicenseMachines group, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(loc);
        // A null total never produces a note. A note appears only when fewer machines are shown
        // than the total.
        return group.MachinesTotal is { } total && group.Machines.Count < total
            ? string.Format(CultureInfo.CurrentCulture, loc("Devices_MachinesShownFirstFmt"), group.Machines.Count, total)
            : null;
    }

    /// <summary>
    /// Groups the assigned-machines list by license, for the expander: one group per license, each carrying
    /// that license's own used/max line. A license with no machine shown and none used is dropped. Groups are
    /// ordered by product name.
    /// </summary>
    public static IReadOnlyList<LicenseMachines> MachinesByLicense(IEnumerable<UserLicenseDto> licenses)
    {
        ArgumentNullException.ThrowIfNull(licenses);
        return licenses
            .Select(l =>
            {
                // Seats without a machine id are not listed.
                var withId = (l.AssignedMachines ?? []).Where(m => m.MachineId.HasValue);
                // Most recently seen (else assigned) seat first before the ceiling slices anything off, so the
                // ceiling drops the stalest seats.
                var machines = withId
                    .OrderByDescending(m => m.LastSeenAt ?? m.AssignedAt)
                    .Select(m => new MachineRow(m.MachineId!.Value /* just filtered to HasValue above */,
                        m.MachineName, m.OperatingSystem, m.AssignedAt, m.LastSeenAt))
                    .ToList();
                int shown = machines.Count;
                int? total = l.MachinesTotal;
                // The ceiling applies only above 200 machines. At exactly 200 nothing is trimmed
                // and the server's total is kept as it is.
                if (machines.Count > AssignedMachinesCeiling)
                {
                    machines = machines.Take(AssignedMachinesCeiling).ToList();
                    // When the list is trimmed, the total becomes the pre-trim count and replaces
                    // whatever MachinesTotal the server sent. For example, 250 seats with ids are
                    // painted as 200, and the total of 250 makes MachinesTruncatedNote render "200
                    // of 250".
                    total = shown;
                }

                return new LicenseMachines(l.LicenseId, l.ProductName, l.PlanTier, l.UsedMachines, l.MaxSeats, machines, total);
            })
            .Where(g => g.Machines.Count > 0 || g.UsedMachines > 0)
            .OrderBy(g => g.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The "Офлайн режим" tile's rows: each source whose effective horizon
    /// (<see cref="OfflineHorizon.Effective"/>) exists becomes a row with its days left, nearest horizon first.
    /// </summary>
    public static IReadOnlyList<OfflineRow> OfflineRows(
        IEnumerable<OfflineSource> sources,
        DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(sources);
        return sources
            .Select(s => (Source: s, Horizon: OfflineHorizon.Effective(s.TokenUntil, s.SignedPayload)))
            .Where(x => x.Horizon is not null)
            .Select(x => new OfflineRow(x.Source.LicenseId, x.Source.ProductName, x.Horizon!.Value,
                OfflineHorizon.DaysLeft(x.Horizon, nowUtc)))
            .OrderBy(row => row.Until)
            .ToList();
    }

    /// <summary>
    /// All offline licenses on THIS computer: the offline tokens from <see cref="OfflineModeService"/> fused
    /// with the account-scoped lease cache.
    /// </summary>
    private static IReadOnlyList<OfflineRow> OfflineRowsOnThisComputer(DateTime nowUtc)
    {
        // Both services degrade to "nothing offline here" when bootstrap hasn't resolved them —
        // a pure read must not become the call that throws on a panel opened during startup.
        var tokens = AppBootstrapper.TryGetService<OfflineModeService>()?.GetAllActiveOfflineLicenses()
                     ?? new List<OfflineModeStatus>();
        var cache = AppBootstrapper.TryGetService<AccountScopedLicenseCache>();
        IReadOnlyList<CachedLeaseInfo>? leases = null;
        try
        {
            // ToList runs inside the try, so a failure while enumerating is also caught. On
            // failure leases stays null, which the fused read treats as "cache unreadable" rather
            // than "cache empty".
            leases = cache?.GetAllCachedLeases().ToList();
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
        }

        // Tokens always reach the fusion, even when the lease cache could not be read.
        return OfflineRows(tokens, leases, nowUtc);
    }

    /// <summary>
    /// <see cref="OfflineRows(IEnumerable{OfflineSource}, DateTime)"/> over the fused token + lease-cache read,
    /// with the cache handed in as a PARAMETER so the whole read is testable without a service container.
    /// <list type="bullet">
    /// <item>Tokens first. A cached lease for a license that has a token only adds its signed payload; a
    /// cached lease without a token adds a source with the cache's name (empty when missing), offline
    /// horizon and signed payload.</item>
    /// <item>Cached refusals and leases whose signature is known to be invalid are skipped.</item>
    /// </list>
    /// <paramref name="cachedLeases"/> <see langword="null"/> means "the cache could not be read" — the token
    /// set stands alone; an empty list means "read fine, holds nothing".
    /// </summary>
    public static IReadOnlyList<OfflineRow> OfflineRows(
        IReadOnlyList<OfflineModeStatus> tokens,
        IReadOnlyList<CachedLeaseInfo>? cachedLeases,
        DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        var byLicense = new Dictionary<Guid, OfflineSource>();
        foreach (OfflineModeStatus t in tokens)
        {
            // If two tokens share a license id, the later one overwrites the earlier one, so each
            // license yields at most one source.
            byLicense[t.LicenseId] = new OfflineSource(t.LicenseId, t.ProductName, t.ExpiresAt, SignedPayload: null);
        }

        foreach (CachedLeaseInfo cached in cachedLeases ?? Array.Empty<CachedLeaseInfo>())
        {
            // The comparisons are written as == true and == false, so a null FromRefusal or a null
            // SignedIsValid does not skip the lease. Only a known refusal or a known invalid
            // signature is skipped.
            if (cached.FromRefusal == true || cached.SignedIsValid == false)
            {
                continue; // refusals stay out; a lease with an invalid signature is never rendered
            }

            // PRESERVE the token's horizon, only add the signed payload: a cached record must not override
            // the token's current offline expiry.
            if (byLicense.TryGetValue(cached.LicenseId, out OfflineSource? existing))
            {
                // The with-copy keeps the token's ProductName and TokenUntil and replaces only the
                // payload.
                byLicense[cached.LicenseId] = existing with { SignedPayload = cached.SignedPayload };
            }
            else
            {
                // A lease without a token keeps whatever horizon the cache holds, null included.
                // Whether it becomes a row is then decided by OfflineHorizon.Effective.
                byLicense[cached.LicenseId] = new OfflineSource(
                    cached.LicenseId, cached.ProductName ?? string.Empty, cached.OfflineModeExpiresAt, cached.SignedPayload);
            }
        }

        // Sources whose effective horizon is null are dropped inside this overload, so a license
        // can be present here and still produce no row.
        return OfflineRows(byLicense.Values, nowUtc);
    }

    /// <summary>
    /// The fused offline picture for display. A transient <see cref="MachineFingerprintException"/> during the
    /// read becomes «ещё не определился» (see <see cref="ReadOrNotIdentifiedYet"/>).
    /// </summary>
    public static OfflinePicture OfflineOnThisComputer(DateTime nowUtc) =>
        ReadOrNotIdentifiedYet(() => OfflineRowsOnThisComputer(nowUtc));

    /// <summary>
    /// A transient <see cref="MachineFingerprintException"/> raised during the read means this computer's
    /// hardware identity is not yet available, so the offline picture says so (an empty <c>Rows</c> plus the
    /// flag) instead of escaping; every other exception — a permanent fingerprint failure included —
    /// propagates.
    /// </summary>
    public static OfflinePicture ReadOrNotIdentifiedYet(Func<IReadOnlyList<OfflineRow>> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        try
        {
            return new OfflinePicture(read(), MachineNotIdentifiedYet: false);
        }
        catch (MachineFingerprintException ex) when (ex.IsTransient)
        {
            // The picture carries empty rows plus the flag, so the tile can tell "not identified
            // yet" apart from "no offline licenses". Non-transient fingerprint failures do not
            // match the filter and propagate.
            return new OfflinePicture(Array.Empty<OfflineRow>(), MachineNotIdentifiedYet: true);
        }
    }

    /// <summary>The offline row's date, see <see cref="UntilDate(DateTime)"/>.</summary>
    public static string UntilDate(OfflineRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return UntilDate(row.Until);
    }

    /// <summary>The local date of a horizon instant, as dd.MM.yyyy.</summary>
    public static string UntilDate(DateTime untilUtc) => untilUtc.ToLocalTime().ToString("dd.MM.yyyy");

    /// <summary>The nearest offline horizon (earliest <c>Until</c>), for the compact tile.</summary>
    public static OfflineRow? Nearest(IReadOnlyList<OfflineRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // An empty list gives null.
        return rows.OrderBy(r => r.Until).FirstOrDefault();
    }

    /// <summary>True only when offline is confirmed AND the row runs out within
    /// <see cref="OfflineSoonDays"/> days.</summary>
    public static bool OfflineSoon(OfflineRow row, bool offlineConfirmed)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The comparison uses <=, so zero or negative days left also count as soon, provided
        // offline is confirmed.
        return offlineConfirmed && row.DaysLeft <= OfflineSoonDays;
    }

    /// <summary>The latest of the given check moments; null when none of them is known.</summary>
    public static DateTime? LatestCheck(IReadOnlyList<DateTime?> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);
        DateTime? latest = null;
        foreach (DateTime? check in checks)
        {
            // Unknown moments are skipped, so an empty list or an all-null list yields null.
            if (check is { } at && (latest is not { } held || at > held))
            {
                latest = at;
            }
        }

        return latest;
    }

    /// <summary>
    /// The latest lease-cache moment among the given licenses. Null when the cache can't be read or holds
    /// nothing for those licenses.
    /// </summary>
    public static DateTime? LastLeaseCheckUtc(IReadOnlyList<Guid> licenseIds) =>
        LastLeaseCheckUtc(licenseIds, AppBootstrapper.TryGetService<AccountScopedLicenseCache>());

    /// <summary>
    /// <see cref="LastLeaseCheckUtc(IReadOnlyList{Guid})"/> with the cache passed as a PARAMETER so this is
    /// testable without the bootstrapper. A read failure is recorded and yields null.
    /// </summary>
    public static DateTime? LastLeaseCheckUtc(IReadOnlyList<Guid> licenseIds, AccountScopedLicenseCache? cache)
    {
        ArgumentNullException.ThrowIfNull(licenseIds);
        // An empty id list returns null without touching the cache.
        if (cache is null || licenseIds.Count == 0)
        {
            return null;
        }

        try
        {
            // ToArray forces every GetCachedLease call to happen inside the try, so a cache
            // failure on any id is recorded and yields null.
            return LatestCheck(licenseIds.Select(id => cache.GetCachedLease(id)?.CachedAt).ToArray());
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
            return null;
        }
    }

    /// <summary>
    /// Readable names for the detected hosts — "product · release", or the release alone when the product
    /// name is missing. Hosts without a release are skipped; newest release first.
    /// </summary>
    public static IReadOnlyList<string> HostLabels(IEnumerable<AutoCadHostInfo> hosts)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        return hosts
            .Where(h => !string.IsNullOrWhiteSpace(h.ReleaseCode))
            .OrderByDescending(h => h.ReleaseCode, StringComparer.Ordinal)
            .Select(h => string.IsNullOrWhiteSpace(h.ProductName) ? h.ReleaseCode : h.ProductName + " · " + h.ReleaseCode)
            .ToList();
    }

    /// <summary>One app that has a seat registered for this device.</summary>
    public sealed record DeviceBindingRow(Guid LicenseId, Guid MachineId, string ProductName, string PlanTier,
        DateTime BoundAt, DateTime UnbindAllowedFrom, DeviceBindingAction Action);

    /// <summary>
    /// One row of the device pool — a computer on the account, its identity, and every app holding a seat
    /// there. <see cref="IsThisComputer"/> is the client's machine-id match.
    /// </summary>
    public sealed record DeviceRow(Guid MachineId, string Name, string OperatingSystem,
        DateTime? LastSeenAt, DeviceOwnership Ownership, string? OwnerDisplayName, bool IsThisComputer,
        IReadOnlyList<DeviceBindingRow> Bindings,
        DeviceUnbind MachineUnbind, DateTime? MachineUnbindAllowedFrom);

    /// <summary>
    /// One recognized computer: the <see cref="Primary"/> identity and every other identity of the same
    /// computer in <see cref="Others"/>.
    /// </summary>
    public sealed record DeviceGroup(DeviceRow Primary, IReadOnlyList<DeviceRow> Others);

    /// <summary>
    /// A <see cref="DeviceRow"/> placed in the flattened device list: its <see cref="GroupIndex"/> drives one
    /// visual tint per group, and a primary carries its <see cref="OthersCount"/>.
    /// </summary>
    public sealed record PlacedDeviceRow(DeviceRow Row, int GroupIndex, bool IsPrimary, int OthersCount);

    /// <summary>One machine a license occupies, for the expander: name, OS, assignment date and last seen
    /// date when the server reported one.</summary>
    public sealed record MachineRow(Guid MachineId, string Name, string OperatingSystem,
        DateTime AssignedAt, DateTime? LastSeenAt);

    /// <summary>One license's assigned-machines expander group: its own used/max line, the machines shown and
    /// <paramref name="MachinesTotal"/> for the truncation note.</summary>
    public sealed record LicenseMachines(Guid LicenseId, string ProductName, string PlanTier,
        int UsedMachines, int MaxSeats, IReadOnlyList<MachineRow> Machines, int? MachinesTotal);

    /// <summary>One offline license: its name, its until date, and days left.</summary>
    public sealed record OfflineRow(Guid LicenseId, string ProductName, DateTime Until, int DaysLeft);

    /// <summary>
    /// The offline tile's whole read: the rows plus the one state that must NOT be rendered as "no offline
    /// licenses" — the machine could not be identified yet (the grid shows «ещё не определился»).
    /// </summary>
    public sealed record OfflinePicture(IReadOnlyList<OfflineRow> Rows, bool MachineNotIdentifiedYet)
    {
        /// <summary>The nearest-horizon row the compact tile shows.</summary>
        public OfflineRow? Nearest => DevicesPicture.Nearest(Rows);
    }

    /// <summary>
    /// One fusion INPUT: a license, its name, its token horizon and its signed lease payload.
    /// <paramref name="TokenUntil"/> may be <see langword="null"/>; the effective horizon is then decided by
    /// <see cref="OfflineHorizon.Effective"/>.
    /// </summary>
    public sealed record OfflineSource(Guid LicenseId, string ProductName, DateTime? TokenUntil, string? SignedPayload);
}
