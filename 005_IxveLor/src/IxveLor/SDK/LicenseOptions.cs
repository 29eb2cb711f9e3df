/*
 * Holds license settings with defaults; Validate throws ArgumentException for a blank or malformed
 * product key, an IPC timeout outside 1–120 seconds, or a grace period outside 0–30 days, checking
 * them in that order.
 */
namespace IxveLor.SDK;

public class LicenseOptions
{
	public string ProductKey { get; set; } = string.Empty;
	public int IpcTimeoutSeconds { get; set; } = 10;
	public int GracePeriodDays { get; set; } = 7;
	public string? PluginVersion { get; set; }
	public bool CheckForUpdatesOnInit { get; set; } = true;
	public string? CacheDirectory { get; set; }
	public ILicenseLogger? Logger { get; set; }

	internal void Validate()
	{
		if (string.IsNullOrWhiteSpace(ProductKey))
		{
			throw new ArgumentException("ProductKey cannot be null or empty.", nameof(ProductKey));
		}

		// Runs only after the blank check, so a blank key always gets the "cannot be null or
		// empty" message.
		if (!IsValidPKFormat(ProductKey))
		{
			throw new ArgumentException("Invalid product key format. Expected: BGG-XXXX-XXXX-XXXX-XXXX", nameof(ProductKey));
		}

		if (IpcTimeoutSeconds < 1 || IpcTimeoutSeconds > 120)
		{
			throw new ArgumentException("IpcTimeoutSeconds must be between 1 and 120.", nameof(IpcTimeoutSeconds));
		}

		if (GracePeriodDays < 0 || GracePeriodDays > 30)
		{
			throw new ArgumentException("GracePeriodDays must be between 0 and 30.", nameof(GracePeriodDays));
		}
	}

	/// <summary>Checks the <c>BGG-XXXX-XXXX-XXXX-XXXX</c> shape with hexadecimal groups.</summary>
	private static bool IsValidPKFormat(string pk)
	{
		if (string.IsNullOrWhiteSpace(pk))
		{
			return false;
		}

		// For example, "BGG-12ab-34CD-0000-FFFF" splits into five parts and passes, but an extra
		// dash gives six parts and fails.
		var parts = pk.Split('-');
		if (parts.Length != 5)
		{
			return false;
		}

		// The prefix is compared case-sensitively, so "bgg-…" is rejected even though the hex
		// groups accept either case.
		if (parts[0] != "BGG")
		{
			return false;
		}

		for (var i = 1; i < 5; i++)
		{
			if (parts[i].Length != 4)
			{
				return false;
			}

			var g = parts[i];
			for (var j = 0; j < g.Length; j++)
			{
				if (!IsHexDigit(g[j]))
				{
					return false;
				}
			}
		}

		return true;
	}

	private static bool IsHexDigit(char c)
	{
		return c is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f';
	}
}
