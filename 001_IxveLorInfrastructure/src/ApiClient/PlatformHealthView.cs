using System.Globalization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Presentation mapping and assembly of lines from <see cref="PlatformHealth"/>
/// and <see cref="RenewalSummary"/>.
///
/// Localization is injected as a delegate; every nested item is null-checked
/// (sections may be missing without failing the whole request).
/// </summary>
public static class PlatformHealthView
{
	/// <summary>
	/// Shown wherever a value is missing, blank or unknown, so an absent field never renders as
	/// empty text.
	/// </summary>
	private const string Nothing = "—";

	/// <summary>
	/// Human-readable render of one GET /health reading as value lines.
	/// Only unhealthy checks are listed; if all are healthy, a single OK line is shown.
	/// A section error or reason is added below its line.
	/// </summary>
	public static IReadOnlyList<string> Lines(PlatformHealth health, Func<string, string> loc)
	{
		ArgumentNullException.ThrowIfNull(health);
		ArgumentNullException.ThrowIfNull(loc);

		var lines = new List<string>
		{
			string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthVersionFmt"),
				Or(health.Version), Or(health.Environment)),
			string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthBuildFmt"), Or(health.Commit)),
			string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthDatabaseFmt"),
				DatabaseWord(health.Database?.Status, loc)),
		};
		// Reasons go on their own line directly under the line they explain; the order of adds
		// here is the display order.
		AddReason(lines, health.Database?.Error, loc);

		lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthMigrationsFmt"),
			health.Migrations?.PendingCount.ToString(CultureInfo.CurrentCulture) ?? Nothing));
		AddReason(lines, health.Migrations?.Error, loc);

		var email = health.EmailOutbox;
		// With an "error" status, or a missing section, the counts would read as zero, so they are
		// shown as dashes.
		var emailKnown = email is not null && !IsCheckError(email.Status);
		lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthEmailFmt"),
			Count(emailKnown ? email!.StuckPendingCount : null),
			Count(emailKnown ? email!.FailedCount : null),
			Count(emailKnown ? email!.RetryingCount : null)));
		// Error wins over Reason; only one explanation line is added per section.
		AddReason(lines, email?.Error ?? email?.Reason, loc);

		var pending = health.PendingPayments;
		var pendingKnown = pending is not null && !IsCheckError(pending.Status);
		lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthPaymentsFmt"),
			Count(pendingKnown ? pending!.UnfinishedCount : null),
			Count(pendingKnown ? pending!.StuckCount : null)));
		// Converted to local time for display; the format is fixed and does not follow the
		// culture.
		if (pending?.OldestCreatedAt is { } oldest)
			lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthPaymentsOldestFmt"),
				oldest.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture)));
		AddReason(lines, pending?.Error ?? pending?.Reason, loc);

		// ChecksError takes priority even when some Checks were filled in; with neither present, a
		// dash marks the check list as unknown.
		if (!string.IsNullOrWhiteSpace(health.ChecksError))
			lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthChecksErrorFmt"),
				health.ChecksError));
		else if (health.Checks is null)
			lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthChecksErrorFmt"),
				Nothing));
		else
		{
			// Anything whose status does not normalize to healthy counts, including a null check
			// or null status. Checks are sorted by key so the order stays stable between
			// refreshes.
			var unhealthy = health.Checks
				.Where(c => SystemHealth.Normalize(c.Value?.Status) != "healthy")
				.OrderBy(c => c.Key, StringComparer.Ordinal)
				.ToList();
			if (unhealthy.Count == 0)
				lines.Add(loc("Monitoring_HealthChecksOk"));
			else
				foreach (var check in unhealthy)
				{
					lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthCheckFmt"),
						check.Key, StatusWord(check.Value?.Status, loc)));
					AddReason(lines, check.Value?.Error ?? check.Value?.Description, loc);
				}

			// Beats are listed even when every check is healthy.
			AddServiceBeats(lines, health.Checks, loc);
		}
		return lines;
	}

	/// <summary>The check whose data lists the hosted services' beats.</summary>
	internal const string HostedServicesCheck = "hosted-services";

	private static void AddServiceBeats(List<string> lines,
		Dictionary<string, PlatformHealthCheck> checks, Func<string, string> loc)
	{
		// Skipped silently when the check is missing, null or has no data entries.
		if (!checks.TryGetValue(HostedServicesCheck, out var hosted)
			|| hosted?.Data is not { Count: > 0 } beats)
			return;

		lines.Add(loc("Monitoring_HealthBeatsTitle"));
		foreach (var beat in beats.OrderBy(d => d.Key, StringComparer.Ordinal))
			lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthBeatFmt"),
				beat.Key, Or(beat.Value)));
	}

	/// <summary>Renewal outcomes for the period from GET audit/renewals.</summary>
	public static IReadOnlyList<string> RenewalLines(RenewalSummary summary, Func<string, string> loc)
	{
		ArgumentNullException.ThrowIfNull(summary);
		ArgumentNullException.ThrowIfNull(loc);

		var lines = new List<string>
		{
			// "renewed / refused / waiting N including K stuck"
			string.Format(CultureInfo.CurrentCulture, loc("Monitoring_RenewalsOutcomeFmt"),
				summary.Renewed, summary.Refused, summary.Waiting, summary.WaitingStuck),
		};

		// A null list adds no reason lines; a blank reason uses the localized placeholder instead
		// of an empty cell.
		foreach (var reason in summary.TopRefusalReasons ?? new())
			lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_RenewalsReasonFmt"),
				string.IsNullOrWhiteSpace(reason.Reason) ? loc("Monitoring_RenewalsNoReason") : reason.Reason,
				reason.Count));

		lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_RenewalsPastDueFmt"),
			summary.PastDueSubscriptions, summary.PastDuePoolSubscriptions));

		// Always the last line, after past-due counts.
		lines.Add(loc("Monitoring_RenewalsNotCounted"));
		return lines;
	}

	/// <summary>
	/// Licensing summary for the day: outcome of licensing checks, trial starts and suspicious events
	/// from <see cref="LicenseAuditSummary"/>. <paramref name="loc"/>
	/// — the selected interface language, same delegate as for the other blocks.
	/// </summary>
	public static IReadOnlyList<string> LicensingDayLines(LicenseAuditSummary summary, Func<string, string> loc)
	{
		ArgumentNullException.ThrowIfNull(summary);
		ArgumentNullException.ThrowIfNull(loc);

		return new[]
		{
			string.Format(CultureInfo.CurrentCulture, loc("Monitoring_LicensingDayChecksFmt"),
				summary.SuccessfulValidations, summary.FailedValidations),
			string.Format(CultureInfo.CurrentCulture, loc("Monitoring_LicensingDayTrialsFmt"),
				summary.TrialsStarted),
			string.Format(CultureInfo.CurrentCulture, loc("Monitoring_LicensingDaySuspiciousFmt"),
				summary.SuspiciousCount),
		};
	}

	/// <summary>Status word from the shared API contract vocabulary.</summary>
	private static string StatusWord(string? status, Func<string, string> loc) =>
		loc(IxveLor.Infrastructure.ApiClient.SystemHealth.Presentation(status).ReasonKey);

	/// <summary>Status word for the database check: connected/disconnected/error mapped to healthy/unhealthy.</summary>
	internal static string DatabaseWord(string? status, Func<string, string> loc) =>
		StatusWord(status switch
		{
			_ when string.Equals(status, "connected", StringComparison.OrdinalIgnoreCase) =>
				"healthy",
			_ when string.Equals(status, "disconnected", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(status, "error", StringComparison.OrdinalIgnoreCase) =>
				"unhealthy",
			_ => status,
		}, loc);

	/// <summary>Technical diagnostic failure of the section: its counters are unknown.</summary>
	private static bool IsCheckError(string? status) =>
		string.Equals(status, "error", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The null-forgiving operator is needed because the compiler cannot see that the blank check
	/// rules out null.
	/// </summary>
	private static string Or(string? value) => string.IsNullOrWhiteSpace(value) ? Nothing : value!;

	private static string Count(int? value) =>
		value?.ToString(CultureInfo.CurrentCulture) ?? Nothing;

	private static void AddReason(List<string> lines, string? reason, Func<string, string> loc)
	{
		if (!string.IsNullOrWhiteSpace(reason))
			lines.Add(string.Format(CultureInfo.CurrentCulture, loc("Monitoring_HealthReasonFmt"), reason));
	}
}
