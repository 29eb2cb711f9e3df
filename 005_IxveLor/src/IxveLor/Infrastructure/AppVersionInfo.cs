using System.Globalization;
using System.Reflection;

namespace IxveLor.Infrastructure;

/// <summary>
/// Parses <see cref="AssemblyInformationalVersionAttribute" /> text into <b>Numeric</b> and optional <b>Stage</b>
/// (build metadata after <c>+</c> is dropped; a <c>-ga</c> suffix means no stage).
/// </summary>
public static class AppVersionInfo
{
	private const string GaSentinel = "ga";

	public static string Numeric { get; }

	public static string? Stage { get; }

	/// <summary>Third version segment as integer (e.g. 124 for 0.0.124), or 0 when unavailable.</summary>
	public static int Build { get; }

	/// <summary>Short display string for the product version (e.g. "beta 124", or "v0.1.2" when there is no stage).</summary>
	public static string Display { get; }

	static AppVersionInfo()
	{
		// The entry assembly can be null when the host is unmanaged (AutoCAD loading the add-in),
		// so the add-in's own assembly is used instead.
		var asm = Assembly.GetEntryAssembly() ?? typeof(AppVersionInfo).Assembly;
		var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
		(Numeric, Stage) = Parse(informational, asm);
		// Build and Display are derived from Numeric, so they must be computed after the tuple
		// assignment above.
		Build = ParseBuild(Numeric);
		Display = FormatDisplay(Numeric, Stage);
	}

	/// <summary>
	/// Pure parser: <c>0.0.120-ga+sha</c> → (<c>0.0.120</c>, null); <c>0.0.120-beta+sha</c> → (<c>0.0.120</c>, <c>beta</c>).
	/// <see langword="null" /> and whitespace fall back to <paramref name="fallback" /> (or empty), with no Stage.
	/// </summary>
	public static (string Numeric, string? Stage) Parse(string? informationalVersion, Assembly? fallback = null)
	{
		var raw = informationalVersion;
		if (!string.IsNullOrEmpty(raw))
		{
			// Build metadata is cut first so a dash inside the metadata (e.g. "1.2.3+abc-def") is
			// never read as a stage separator.
			var plus = raw.IndexOf('+');
			if (plus >= 0)
			{
				raw = raw.Substring(0, plus);
			}
		}

		if (string.IsNullOrWhiteSpace(raw))
		{
			return (fallback?.GetName().Version?.ToString(4) ?? string.Empty, null);
		}

		var dash = raw.IndexOf('-');
		if (dash < 0)
		{
			return (raw, null);
		}

		// Only the first dash splits, so "0.0.1-rc-2" gives stage "rc-2"; a trailing bare dash
		// gives no stage.
		var suffix = raw.Substring(dash + 1).Trim();
		return (raw.Substring(0, dash), string.IsNullOrEmpty(suffix) || string.Equals(suffix, GaSentinel, StringComparison.OrdinalIgnoreCase) ? null : suffix);
	}

	private static int ParseBuild(string numeric)
	{
		var parts = numeric.Split('.');
		// Any missing or non-numeric third segment yields 0, which FormatDisplay treats as "no
		// build number".
		return parts.Length >= 3 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var build) ? build : 0;
	}

	/// <summary>
	/// Pure display formatter: with a <c>stage</c> → <c>"beta 124"</c> (just the number with <paramref name="hideStage" />);
	/// without a stage → <c>"v0.1.2"</c>. <see cref="Display" /> is this applied to the product numeric and stage.
	/// </summary>
	public static string FormatDisplay(string numeric, string? stage, bool hideStage = false)
	{
		if (string.IsNullOrEmpty(numeric))
		{
			return string.Empty;
		}

		var build = ParseBuild(numeric);
		if (!string.IsNullOrEmpty(stage))
		{
			if (hideStage)
			{
				return build > 0 ? build.ToString(CultureInfo.InvariantCulture) : StripVersionPrefix(numeric);
			}

			// Without a usable build number the stage alone is shown, e.g. "beta".
			return build > 0 ? string.Format(CultureInfo.InvariantCulture, "{0} {1}", stage, build) : stage!;
		}

		return StripVersionPrefix(numeric);
	}

	/// <summary>
	/// Compact version text: <c>"v"</c> plus the first three segments (<c>"v1.0.5"</c>), or plus the whole numeric when it has fewer segments.
	/// </summary>
	private static string StripVersionPrefix(string numeric)
	{
		var parts = numeric.Split('.');
		if (parts.Length < 3)
		{
			return 'v' + numeric;
		}

		return 'v' + parts[0] + '.' + parts[1] + '.' + parts[2];
	}
}
