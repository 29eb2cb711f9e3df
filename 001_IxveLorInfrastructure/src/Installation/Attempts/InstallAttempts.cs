/*
 * Records install attempts and sends them to a server without making the installer wait. A caller
 * opens an InstallAttemptScope with Begin, which stamps the start time. One of the scope's Finish
 * overloads, or Refused, then stamps the end time, outcome and error code and hands the report to
 * Report, which enqueues it and starts a background drain. The queue and send delegate are static
 * state set by Configure, and any report made before Configure runs is dropped. When Configure is
 * given an API client, each send first tries to obtain a machine id by registering the machine,
 * and returns 0 without sending if no id comes back.
 */
using System.Text.Json;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation.Msi;

namespace IxveLor.Infrastructure.Installation.Attempts;

public static class InstallAttempts
{
    /// <summary>
    /// Report and DrainAsync each copy this into a local once, so the same instance is used for the
    /// whole call.
    /// </summary>
    private static InstallAttemptQueue? _queue;
    /// <summary>
    /// Returns a status code for each report; the client-based Configure maps success to 200 and
    /// otherwise passes through the server's status code.
    /// </summary>
    private static Func<InstallAttemptReport, CancellationToken, Task<int>>? _send;

    public static void Configure(InstallAttemptQueue queue, InstallationApiClient client)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(client);

        // Registration runs inside each send of a report that still lacks a machine id, not once
        // at configure time.
        Configure(queue,
            WithMachine(async ct =>
            {
                var registration = await MachineRegistrar.RegisterAsync(client, ct).ConfigureAwait(false);
                // A failed registration becomes null, which WithMachine treats as no id yet.
                return registration.IsRegistered ? registration.MachineId : (Guid?)null;
            },
            async (report, ct) =>
            {
                var result = await client.ReportInstallAttemptAsync(report, ct).ConfigureAwait(false);
                return result.IsSuccess ? 200 : result.StatusCode;
            }));
    }

    /// <summary>Fills the machine id in once it is known.</summary>
    public static Func<InstallAttemptReport, CancellationToken, Task<int>> WithMachine(
        Func<CancellationToken, Task<Guid?>> machineId,
        Func<InstallAttemptReport, CancellationToken, Task<int>> send)
    {
        ArgumentNullException.ThrowIfNull(machineId);
        ArgumentNullException.ThrowIfNull(send);

        // Example: a report whose MachineId is Guid.Empty, with a lookup returning null, yields 0
        // without calling send. If the lookup returns a nonzero id, the report is changed in place
        // to carry it, so a later send of the same object skips the lookup.
        return async (report, ct) =>
        {
            if (report.MachineId == Guid.Empty)
            {
                var id = await machineId(ct).ConfigureAwait(false);
                // Guid.Empty from the lookup also counts as unknown.
                if (id is not { } known || known == Guid.Empty)
                    return 0;

                report.MachineId = known;
            }

            return await send(report, ct).ConfigureAwait(false);
        };
    }

    public static void Configure(
        InstallAttemptQueue queue, Func<InstallAttemptReport, CancellationToken, Task<int>> send)
    {
        // No null checks here: a null queue makes Report drop reports, and a null send leaves
        // reports queued but never drained.
        _queue = queue;
        _send = send;
    }

    public static InstallAttemptScope Begin(
        string operation, string? productSlug, Guid? releaseId, string? distributionType) =>
        new(operation, productSlug, releaseId, distributionType);

    public static void Report(InstallAttemptReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var queue = _queue;
        if (queue is null) return;

        queue.Enqueue(report);

        // Fire-and-forget: never make an installer step wait on the network.
        _ = DrainAsync(CancellationToken.None);
    }

    public static async Task DrainAsync(CancellationToken ct)
    {
        var queue = _queue;
        var send = _send;
        if (queue is null || send is null) return;

        try
        {
            await queue.DrainAsync(send, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed attempt report must never surface as an installation failure.
        }
    }
}

/// <summary>
/// Times one install operation and writes its outcome into the attempt log.
/// </summary>
public sealed class InstallAttemptScope
{
    private readonly InstallAttemptReport _report;

    internal InstallAttemptScope(string operation, string? productSlug, Guid? releaseId, string? distributionType)
    {
        // This one object is mutated by Stamp, so finishing a scope twice enqueues the same
        // instance again with the later time and outcome.
        _report = new InstallAttemptReport
        {
            AttemptId = Guid.NewGuid(),
            Operation = operation,
            ProductSlug = productSlug ?? string.Empty,
            ReleaseId = releaseId,
            DistributionType = distributionType,
            StartedAtUtc = DateTime.UtcNow,
        };
    }

    public Guid AttemptId => _report.AttemptId;

    public LocalInstallResult Finish(LocalInstallResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var report = Stamp(result.IsSuccess, result.ErrorCode);

        if (report.Operation == InstallAttemptOperations.Remove)
        {
            if (result.IsSuccess && result.Data is { } data)
            {
                // Enum names pass through Token, so for example PartOfBundle is stored as
                // partOfBundle.
                report.RemovalBasis = Token(data.RemovalBasis.ToString());
                report.BundleReason = Token(data.BundleReason.ToString());
                report.OtherCopies = data.OtherCopies.Count;
                report.TargetFolder = InstallAttemptFolder.Alias(data.InstallPath);
            }
            // A refusal carries the same answer, on the error instead. Reading it here is
            // what puts a refused uninstall in the log.
            else if (result.ErrorCode is LocalInstallErrorCodes.BundlePart or LocalInstallErrorCodes.BundleFailure)
            {
                // The basis is the camel-cased text of the BundlePart code after its first 11
                // characters. BundlePart maps to PartOfBundle and BundleFailure maps to
                // CouldNotTell.
                report.RemovalBasis = Token(LocalInstallErrorCodes.BundlePart[11..]);
                report.BundleReason = Token(result.ErrorCode == LocalInstallErrorCodes.BundlePart
                    ? nameof(BundleDecision.PartOfBundle)
                    : nameof(BundleDecision.CouldNotTell));
            }
        }
        else if (result.IsSuccess)
        {
            // For operations other than remove, only a successful result records a folder; if Data
            // is null, null is passed to Alias.
            report.TargetFolder = InstallAttemptFolder.Alias(result.Data?.InstallPath);
        }

        InstallAttempts.Report(report);
        return result;
    }

    public MsiOperationResult Finish(MsiOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var report = Stamp(result.IsSuccess, result.ErrorCode);
        // The MSI exit code is recorded on every outcome, success or not.
        report.MsiExitCode = result.MsiExitCode;

        // A refused MSI uninstall is logged with its bundle answer.
        if (report.Operation == InstallAttemptOperations.Remove &&
            result.ErrorCode is LocalInstallErrorCodes.BundlePart or LocalInstallErrorCodes.BundleFailure)
        {
            // Same mapping as the LocalInstallResult overload, but a successful MSI removal
            // records no removal basis or target folder.
            report.RemovalBasis = Token(LocalInstallErrorCodes.BundlePart[11..]);
            report.BundleReason = Token(result.ErrorCode == LocalInstallErrorCodes.BundlePart
                ? nameof(BundleDecision.PartOfBundle)
                : nameof(BundleDecision.CouldNotTell));
        }

        InstallAttempts.Report(report);
        return result;
    }

    /// <summary>Records an attempt the caller refused before doing anything (already running,
    /// wrong account). It still counts as an attempt.</summary>
    public void Refused(string errorCode) => InstallAttempts.Report(Stamp(success: false, errorCode));

    private InstallAttemptReport Stamp(bool success, string? errorCode)
    {
        _report.FinishedAtUtc = DateTime.UtcNow;
        // Cancellation is checked only on failure. A failed result whose code IsUserCancellation
        // accepts is logged as Cancelled; any other failure is logged as Failure.
        _report.Outcome = success
            ? InstallAttemptOutcome.Success
            : InstallFailure.IsUserCancellation(errorCode)
                ? InstallAttemptOutcome.Cancelled
                : InstallAttemptOutcome.Failure;
        // Success clears the code. On failure, a code that normalizes to null falls back to
        // LocalInstallErrorCodes.Install, so a failed report always carries a code.
        _report.ErrorCode = success ? null : InstallAttemptCodes.Normalize(errorCode) ?? LocalInstallErrorCodes.Install;

        return _report;
    }

    // Tokens, not the words shown in the UI. The report has to keep reading the same when a
    // word in the dialog is reworded.
    private static string Token(string value) => JsonNamingPolicy.CamelCase.ConvertName(value);
}
