using System.Globalization;
using System.Text;

namespace IxveLor.Infrastructure.Updates;

/// <summary>Records a panel-close hold for a mandatory version together with the AutoCAD process ids it covers. File: <c>panel-close-hold.txt</c>, UTF-8 <c>key=value</c> lines (<c>version</c> / <c>closedUtc</c> / <c>pids</c>).</summary>
public static class PanelCloseHold
{
	public const string FileName = "panel-close-hold.txt";

	/// <summary>Overrides the root directory; the default root is used when null.</summary>
	public static string? RootOverride;

	public static string FilePath() => Path.Combine(GetRoot(), FileName);

	public static void Write(string mandatoryVersion, IReadOnlyCollection<int> acadPids)
	{
		if (mandatoryVersion == null) { throw new ArgumentNullException(nameof(mandatoryVersion)); }
		if (acadPids == null) { throw new ArgumentNullException(nameof(acadPids)); }
		// Nothing to hold without an AutoCAD process.
		if (acadPids.Count == 0) { return; }

		var sb = new StringBuilder();
		sb.Append("version").Append('=').Append(mandatoryVersion).AppendLine();
		// Round-trip "o" format keeps the UTC marker so the timestamp parses back unambiguously in
		// any culture.
		sb.Append("closedUtc").Append('=').Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).AppendLine();
		sb.Append("pids").Append('=').AppendLine(string.Join(",", acadPids));
		var path = FilePath();
		var dir = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir!); }

		// UTF-8 without a byte order mark keeps the first key "version" free of a leading BOM,
		// which would otherwise stop Parse from finding it.
		File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
	}

	public static void Clear()
	{
		// Clearing is best-effort; File.Delete on a missing file does not throw, and locked or
		// denied files are left in place.
		try { File.Delete(FilePath()); }
		catch (IOException) { /* ignore */ }
		catch (UnauthorizedAccessException) { /* ignore */ }
	}

	/// <summary>Version recorded when the hold was written, false when there is no hold.</summary>
	public static bool TryReadVersion(out string mandatoryVersion)
	{
		mandatoryVersion = string.Empty;
		var v = ReadDictionary();

		// A file without a "version" line counts as no hold, even when it lists pids.
		if (v.Count == 0 || !v.TryGetValue("version", out var s))
		{
			return false;
		}

		mandatoryVersion = s;
		return true;
	}

	private static string GetRoot()
	{
		return RootOverride ?? UpdateFlagFile.RootDirectory();
	}

	private static Dictionary<string, string> ReadDictionary()
	{
		try
		{
			if (!File.Exists(FilePath()))
			{
				return new Dictionary<string, string>(StringComparer.Ordinal);
			}

			return Parse(File.ReadAllLines(FilePath()));
		}
		catch (IOException) { return new Dictionary<string, string>(StringComparer.Ordinal); }
		catch (UnauthorizedAccessException) { return new Dictionary<string, string>(StringComparer.Ordinal); }
	}

	/// <summary>Whether a panel-close hold records this AutoCAD process as one of the holder's PIDs.</summary>
	public static bool HoldsAcad(int acadPid)
	{
		// The file is read twice here (once per helper), so a hold cleared between the reads makes
		// this return false.
		return TryReadVersion(out _) && ParsePidSet().Contains(acadPid);
	}

	/// <summary>Splits raw <c>key=value</c> lines.</summary>
	public static Dictionary<string, string> Parse(string[] lines)
	{
		var d = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var line in lines)
		{
			var eq = line.IndexOf('=');
			// eq > 0 skips lines with no key or no "=", and a repeated key keeps its last value;
			// values may themselves contain "=".
			if (eq > 0)
			{
				d[line.Substring(0, eq)] = line.Substring(eq + 1);
			}
		}

		return d;
	}

	private static HashSet<int> ParsePidSet()
	{
		var set = new HashSet<int>();
		if (ReadDictionary().TryGetValue("pids", out var raw))
		{
			foreach (var part in raw.Split(','))
			{
				// Malformed pid entries are skipped rather than failing the whole set.
				if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p))
				{
					set.Add(p);
				}
			}
		}

		return set;
	}
}
