using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Serialization;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Security;

/// <summary>
/// Persists the last successful login email and pre-fills the login form.
/// Stored as encrypted JSON in the per-application last-login file.
/// Encryption uses Windows DPAPI (CurrentUser scope) with additional entropy.
/// Everything is fail-safe —
/// any error simply means there is no saved email; it never breaks login.
/// </summary>
public class LastLoginStore
{
    private readonly object _lock = new();
    internal const int CurrentSchemaVersion = 1;

    /// <summary>
    /// DPAPI entropy bytes used for both protecting and unprotecting the file.
    /// </summary>
    private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes("d291098d-70e2-4949-86fe-7020104355dc967e574f-01db-4595-98b9-c008117f1775");

    private static readonly byte[] s_magic = new byte[] { (byte)'G', (byte)'G', (byte)'L', (byte)'L' };
    private readonly string _filePath;

    public LastLoginStore(AppType appType)
        : this(SharedPaths.GetLastLoginFile(appType.ToString()))
    {
    }

    public LastLoginStore(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        _filePath = filePath;
    }

    public void Save(string email)
    {
        // A null, empty or whitespace email is ignored, so any existing saved email is kept rather
        // than cleared.
        if (string.IsNullOrWhiteSpace(email)) return;

        // This lock serialises Save and Load on this instance only; separate instances pointing at
        // the same file are not coordinated.
        lock (_lock)
        {
            try
            {
                string? dir = Path.GetDirectoryName(_filePath);
                // A bare file name has no directory part, so creation is skipped and the path
                // resolves against the current directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                var info = new LastLoginInfo
                {
                    Email = email,
                    SavedAt = DateTime.UtcNow,
                    Version = CurrentSchemaVersion,
                };

                string json = JsonSerializer.Serialize(info, InfrastructureJsonOptions.Compact);
                byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
                byte[] encrypted = ProtectedData.Protect(jsonBytes, s_entropy, DataProtectionScope.CurrentUser);

                // File format: [GGLL magic: 4 bytes][protected data: rest].
                byte[] toWrite = new byte[s_magic.Length + encrypted.Length];
                Buffer.BlockCopy(s_magic, 0, toWrite, 0, s_magic.Length);
                Buffer.BlockCopy(encrypted, 0, toWrite, s_magic.Length, encrypted.Length);
                // This replaces any previous file whole, so only the latest email is kept.
                File.WriteAllBytes(_filePath, toWrite);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // Swallow: the pre-fill email is a convenience, not a security requirement
            }
        }
    }

    /// <summary>Returns the last saved email, or null when unavailable / corrupt / undecryptable.</summary>
    public string? Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_filePath)) return null;

                byte[] raw = File.ReadAllBytes(_filePath);
                // At least one byte must follow the 4-byte magic. A file of 4 bytes or fewer, or
                // one with a wrong prefix, reads as no saved email. The length test also keeps
                // HasMagic from indexing past the array.
                if (raw.Length <= s_magic.Length || !HasMagic(raw)) return null;

                byte[] protectedBytes = new byte[raw.Length - s_magic.Length];
                Buffer.BlockCopy(raw, s_magic.Length, protectedBytes, 0, protectedBytes.Length);

                // Only the same Windows user with the same entropy bytes can unprotect. Another
                // account or altered bytes throw CryptographicException, which the catch below
                // turns into null.
                byte[] jsonBytes = ProtectedData.Unprotect(protectedBytes, s_entropy, DataProtectionScope.CurrentUser);

                LastLoginInfo? info = JsonSerializer.Deserialize<LastLoginInfo>(jsonBytes, InfrastructureJsonOptions.Compact);
                // Blank emails are rejected here as well, matching Save, which never writes one.
                if (info == null || info.Version != CurrentSchemaVersion || string.IsNullOrWhiteSpace(info.Email))
                {
                    return null;
                }

                return info.Email;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The caller must ensure data is at least s_magic.Length bytes long.
    /// </summary>
    private bool HasMagic(byte[] data)
    {
        for (int i = 0; i < s_magic.Length; i++)
        {
            if (data[i] != s_magic[i]) return false;
        }
        return true;
    }
}
