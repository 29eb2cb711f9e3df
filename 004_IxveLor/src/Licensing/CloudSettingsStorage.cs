/*
 * Derives every path of the cloud settings store from the application data directory. It also
 * provides the low-level file work the loader relies on: a retrying JSON read, name hashing,
 * relative-path validation, and writes that go through a temporary file and a Move. Paths under a
 * product directory all come from GetProductDirectory, which creates the sync root as a side
 * effect. GetSyncRoot and GetSettingsFilePath only compute paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using App.Json;
using App.Strings;
using IxveLor.SDK.Settings;

namespace Licensing;

internal static class CloudSettingsStorage
{
	internal const int CurrentFormatVersion = 1;

	internal const string SettingsMarker = "cloudSettings:1";

	internal const long MaxFileSize = 5242880L;

	internal const long ReadBufferSize = 65536L;

	internal const int MaxItemCount = 200;

	/// <summary>
	/// Creates the sync root when needed and returns it; Directory.CreateDirectory does nothing
	/// when the directory already exists.
	/// </summary>
	internal static string GetSyncRootDirectory()
	{
		string text = Path.Combine(DataPaths.ResolveDataDirectory(), StringCache.GetString42());
		Directory.CreateDirectory(text);
		return text;
	}

	internal static string GetSyncRoot()
	{
		return Path.Combine(DataPaths.ResolveDataDirectory(), StringCache.GetString42());
	}

	internal static string GetSettingsFilePath()
	{
		return Path.Combine(GetSyncRoot(), StringCache.GetString43());
	}

	/// <summary>
	/// Only the sync root is created here, not the product directory itself. The folder name is a
	/// cached prefix plus the product Guid formatted with a cached format string.
	/// </summary>
	internal static string GetProductDirectory(Guid product)
	{
		return Path.Combine(GetSyncRootDirectory(), StringCache.GetString14() + product.ToString(StringCache.GetString10()));
	}

	internal static string GetManifestPath(Guid product)
	{
		return Path.Combine(GetProductDirectory(product), StringCache.GetString44());
	}

	/// <summary>
	/// Upper-cases the name with the invariant culture before UTF-8 encoding, so names differing
	/// only in case hash alike. Only the first 16 of SHA-256's 32 bytes are formatted. The
	/// separated BitConverter text then goes through a Replace between two cached strings, is
	/// lowercased, and gets a cached suffix. A null name throws NullReferenceException.
	/// </summary>
	internal static string ComputeNameHash(string name)
	{
		using (SHA256 sha = SHA256.Create())
		{
			return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(name.ToUpperInvariant())), 0, 16).Replace(StringCache.GetString21(), StringCache.GetString22()).ToLowerInvariant() + StringCache.GetString23();
		}
	}

	internal static string GetDocumentPath(Guid product, string name)
	{
		return Path.Combine(GetManifestPath(product), ComputeNameHash(name));
	}

	internal static string GetDataFilePath(Guid product)
	{
		return Path.Combine(GetProductDirectory(product), StringCache.GetString45());
	}

	internal static string GetIndexPath(Guid product)
	{
		return Path.Combine(GetProductDirectory(product), StringCache.GetString46());
	}

	/// <summary>
	/// Product, Studio and Organization get their own cached prefixes, and any other scope keeps
	/// the default prefix. Only Organization appends a second id after a cached separator, using
	/// Guid.Empty when secondaryId is null. So (Organization, X, null) and (Organization, X,
	/// Guid.Empty) name the same folder.
	/// </summary>
	internal static string GetScopeFolderName(CloudSettingsScope scope, Guid id, Guid? secondaryId)
	{
		string prefix = StringCache.GetString50();
		switch (scope)
		{
		case CloudSettingsScope.Product:
			prefix = StringCache.GetString47();
			break;
		case CloudSettingsScope.Studio:
			prefix = StringCache.GetString48();
			break;
		case CloudSettingsScope.Organization:
			prefix = StringCache.GetString49();
			break;
		}
		string idPart;
		if (scope != CloudSettingsScope.Organization)
		{
			idPart = id.ToString(StringCache.GetString10());
		}
		else
		{
			string primaryId = id.ToString(StringCache.GetString10());
			string separator = StringCache.GetString21();
			idPart = primaryId + separator + (secondaryId ?? Guid.Empty).ToString(StringCache.GetString10());
		}
		return prefix + idPart;
	}

	internal static string GetScopedFilePath(Guid product, string name)
	{
		return Path.Combine(GetIndexPath(product), name);
	}

	internal static string GetMetaFilePath(string folder)
	{
		return Path.Combine(folder, StringCache.GetString51());
	}

	internal static string GetTempDirectoryPath(string folder)
	{
		return Path.Combine(folder, StringCache.GetString52());
	}

	internal static string GetLowerNamedPath(string folder, string name)
	{
		return Path.Combine(GetTempDirectoryPath(folder), name.ToLowerInvariant());
	}

	internal static string GetBackupPath(Guid product)
	{
		return Path.Combine(GetProductDirectory(product), StringCache.GetString53());
	}

	internal static string GetHistoryPath(Guid product)
	{
		return Path.Combine(GetProductDirectory(product), StringCache.GetString54());
	}

	internal static string GetLockPath(Guid product)
	{
		return Path.Combine(GetProductDirectory(product), StringCache.GetString55());
	}

	/// <summary>
	/// Returns the NFC-normalized path when it passes every check, otherwise null. Normalize throws
	/// ArgumentException on invalid UTF-16 such as a lone surrogate, which becomes null. Length is
	/// checked after normalization, so the normalized form must be 1 to 256 characters.
	/// </summary>
	internal static string ValidateRelativePath(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return null;
		}
		string text;
		try
		{
			text = path.Normalize(NormalizationForm.FormC);
		}
		catch (ArgumentException)
		{
			return null;
		}
		if (text.Length < 1 || text.Length > 256)
		{
			return null;
		}
		if (text[0] == '/')
		{
			return null;
		}
		foreach (char c in text)
		{
			// Rejects control characters below space, DEL, backslash and the characters Windows
			// forbids in file names. This leaves '/' as the only separator.
			if (c < ' ' || c == '\u007f' || c == '\\' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
			{
				return null;
			}
		}
		// Splitting on '/' turns a doubled or trailing slash into an empty segment, so "a//b" and
		// "a/" are rejected.
		string[] segments = text.Split('/');
		foreach (string segment in segments)
		{
			if (segment.Length == 0 || segment == StringCache.GetString56() || segment == StringCache.GetString57())
			{
				return null;
			}
			// A segment ending in a dot or a space is refused, so "b." fails while "b.txt" passes.
			char last = segment[segment.Length - 1];
			if (last == '.' || last == ' ')
			{
				return null;
			}
		}
		return text;
	}

	internal static string ToUpperKey(string value)
	{
		return value.ToUpperInvariant();
	}

	internal static string ComputeSha256Hex(byte[] data)
	{
		using (SHA256 sha = SHA256.Create())
		{
			return BitConverter.ToString(sha.ComputeHash(data)).Replace(StringCache.GetString21(), StringCache.GetString22()).ToLowerInvariant();
		}
	}

	/// <summary>
	/// Opens the file with ReadWrite and Delete sharing and parses its whole text. Missing files or
	/// directories and denied access return null at once, and any other IOException is retried once
	/// after 5 ms. Exceptions from JsonCodec.Parse are not caught here.
	/// </summary>
	internal static JsonCodec.JsonValue LoadJsonFile(string path)
	{
		for (int i = 0; i < 2; i++)
		{
			FileStream fileStream = null;
			try
			{
				fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				using StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8, false);
				// The StreamReader now owns the stream and disposes it, so clearing the local
				// keeps the finally block from disposing it too.
				fileStream = null;
				return JsonCodec.Parse(streamReader.ReadToEnd());
			}
			catch (FileNotFoundException)
			{
				return null;
			}
			catch (DirectoryNotFoundException)
			{
				return null;
			}
			catch (IOException)
			{
				// The first IOException falls through to the sleep and a second attempt.
				// FileNotFound and DirectoryNotFound are IOExceptions too, but they are caught
				// earlier and never retried.
				if (i == 1)
				{
					return null;
				}
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}
			finally
			{
				fileStream?.Dispose();
			}
			Thread.Sleep(5);
		}
		return null;
	}

	/// <summary>
	/// Returns matching files in ordinal order so callers see a stable sequence. A missing folder
	/// gives an empty list. Any error while enumerating is swallowed, and the list built so far is
	/// still sorted and returned.
	/// </summary>
	internal static List<string> ListDocumentFiles(string folder)
	{
		List<string> list = new List<string>();
		try
		{
			if (!Directory.Exists(folder))
			{
				return list;
			}
			list.AddRange(Directory.EnumerateFiles(folder, StringCache.GetString58()));
		}
		catch (Exception)
		{
		}
		list.Sort(StringComparer.Ordinal);
		return list;
	}

	/// <summary>
	/// Joins a UTC timestamp, the current process id, the name and the counter with a cached
	/// separator. The counter keeps names apart when one process calls this twice within the
	/// timestamp's resolution.
	/// </summary>
	internal static string BuildTempName(string name, int counter)
	{
		string stamp = DateTime.UtcNow.ToString(StringCache.GetString59(), CultureInfo.InvariantCulture);
		string processId = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
		string sequence = counter.ToString(CultureInfo.InvariantCulture);
		return stamp + StringCache.GetString21() + processId + StringCache.GetString21() + name + StringCache.GetString21() + sequence;
	}

	/// <summary>
	/// The write goes to a uniquely named temporary file beside the target, then a Move. File.Move
	/// with overwrite replaces the target if it already exists.
	/// </summary>
	internal static void WriteTextAtomic(string path, string contents)
	{
		EnsureParentDirectory(path);
		string tempPath = path + StringCache.GetString30() + NewTempSuffix();
		try
		{
			File.WriteAllText(tempPath, contents, Encoding.UTF8);
			File.Move(tempPath, path, true);
		}
		finally
		{
			// After a successful Move the temp file no longer exists, and File.Delete does not
			// throw for a missing file. After a failure this removes the leftover temp file, while
			// the original exception still propagates.
			try
			{
				File.Delete(tempPath);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Follows the same temp-file-and-Move sequence as WriteTextAtomic, but for bytes.
	/// FileMode.CreateNew makes a clash with an existing temp file throw instead of overwriting it.
	/// </summary>
	internal static void WriteBytesAtomic(string path, byte[] data)
	{
		EnsureParentDirectory(path);
		string tempPath = path + StringCache.GetString30() + NewTempSuffix();
		try
		{
			using (FileStream fileStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				fileStream.Write(data, 0, data.Length);
			}
			File.Move(tempPath, path, true);
		}
		finally
		{
			// Removes the temp file if the write or the Move failed; errors from the delete itself
			// are ignored.
			try
			{
				File.Delete(tempPath);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Takes the first eight characters of a new Guid formatted with a cached format string, so
	/// concurrent writes to one target use different temp files.
	/// </summary>
	internal static string NewTempSuffix()
	{
		return Guid.NewGuid().ToString(StringCache.GetString10()).Substring(0, 8);
	}

	/// <summary>
	/// Path.GetDirectoryName gives null or empty for a root path or a bare file name. Nothing is
	/// created then, and a bare name is written relative to the current directory.
	/// </summary>
	private static void EnsureParentDirectory(string path)
	{
		string directoryName = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(directoryName))
		{
			Directory.CreateDirectory(directoryName);
		}
	}
}
