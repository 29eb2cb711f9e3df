using System.Globalization;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>
/// Parses, compares and labels AutoCAD release codes.
/// </summary>
public static class AutoCadSeries
{
	/// <summary>Parses a code such as <c>R24.1</c> or <c>24.1</c> into major + minor / 1000; null when the major part is not a number.</summary>
	public static double? Parse(string? code)
	{
		if (string.IsNullOrWhiteSpace(code))
		{
			return null;
		}

		var s = code!.Trim();
		// A lone "R" is left as is so it fails the number parse instead of becoming empty.
		if (s.Length > 1)
		{
			if (s[0] == 'R' || s[0] == 'r')
			{
				s = s.Substring(1);
			}
		}

		var parts = s.Split('.');
		if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var major))
		{
			return null;
		}

		var minor = 0;
		if (parts.Length > 1)
		{
			// An unparsable minor leaves 0, so "24.x" parses as 24.0.
			int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minor);
		}

		// Minor is scaled by 1000 so "24.10" (24.010) sorts above "24.9" (24.009); minors from
		// 1000 up would overlap the next major.
		return major + (minor / 1000d);
	}

	/// <returns><c>true</c> if <paramref name="code" /> is at least <paramref name="minimum" /> (both parsed with <see cref="Parse" />).</returns>
	public static bool IsAtLeast(string? code, string? minimum)
	{
		var c = Parse(code);
		var m = Parse(minimum);
		// Either code failing to parse makes the check false.
		return c.HasValue && m.HasValue && c.Value >= m.Value;
	}

	/// <summary>
	/// Human-readable AutoCAD release from a reported code (see <see cref="TryGetDisplayName" />);
	/// unknown codes fall back to "AutoCAD (code)".
	/// </summary>
	public static string ToDisplayName(string? code)
	{
		// On failure label holds the trimmed raw code, e.g. "AutoCAD (R99.0)".
		return TryGetDisplayName(code, out var label) ? label : "AutoCAD (" + label + ")";
	}

	/// <summary>
	/// Series label for logs: the friendly release name (same mapping as <see cref="ToDisplayName" />) plus the trimmed raw code
	/// in parentheses. An empty or unknown code yields <paramref name="fallback" />.
	/// </summary>
	public static string ToSeriesLabel(string? code, string? fallback)
	{
		string name;
		// The empty check comes first because TryGetDisplayName reports empty input as known
		// ("?").
		if (string.IsNullOrWhiteSpace(code) || !TryGetDisplayName(code, out name))
		{
			return fallback!;
		}

		return name + " (" + code!.Trim() + ")";
	}

	/// <summary>
	/// True when <paramref name="code" /> maps to a known release name; otherwise sets <paramref name="displayName" />
	/// to the trimmed raw token for messages (an empty code yields "?" and true). Accepts forms like 24.1 and R24.1.
	/// </summary>
	public static bool TryGetDisplayName(string? code, out string displayName)
	{
		var s = string.IsNullOrWhiteSpace(code) ? string.Empty : code!.Trim();
		if (s.Length == 0)
		{
			displayName = "?";
			return true;
		}

		var upper = s.ToUpperInvariant();
		if (upper.Length > 1 && upper[0] == 'R')
		{
			upper = upper.Substring(1);
		}

		switch (upper)
		{
			case "23.0":
				displayName = "AutoCAD 2019.0";
				return true;
			case "23.1":
				displayName = "AutoCAD 2019.1";
				return true;
			case "24.0":
				displayName = "AutoCAD 2020.0";
				return true;
			case "24.1":
				displayName = "AutoCAD 2020.1";
				return true;
			case "24.2":
				displayName = "AutoCAD 2021.0";
				return true;
			case "24.3":
				displayName = "AutoCAD 2021.1";
				return true;
			case "25.0":
				displayName = "AutoCAD 2025.0";
				return true;
			case "25.1":
				displayName = "AutoCAD 2025.1";
				return true;
			case "26.0":
				displayName = "AutoCAD 2026.0";
				return true;
			default:
				// The original casing and "R" prefix are kept for messages.
				displayName = s;
				return false;
		}
	}
}
