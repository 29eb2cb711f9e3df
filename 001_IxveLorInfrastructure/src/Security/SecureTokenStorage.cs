using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLor.Infrastructure.Serialization;

namespace IxveLor.Infrastructure.Security;

/// <summary>
/// The panel's remembered session: the tokens as JSON in one file, protected with Windows DPAPI
/// (CurrentUser scope, with entropy) the way <see cref="LastLoginStore"/> keeps the last email.
/// Off Windows (the test host) DPAPI does not exist; there the file is written readable by its
/// owner only.
/// Every read failure means "no stored session"; it never breaks sign-in.
/// </summary>
public sealed class SecureTokenStorage : ITokenStorage
{
    private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes("IxveLor.Infrastructure.Security.SecureTokenStorage/1");
    private static readonly byte[] s_magic = { (byte)'G', (byte)'G', (byte)'T', (byte)'K' };

    private readonly object _lock = new();
    private readonly string _filePath;

    public SecureTokenStorage(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        _filePath = filePath;
    }

    /// <summary>The file of the primary session of an application, e.g. <c>auth.user.token</c> in the security folder.</summary>
    public static string FileFor(string securityDir, string appName)
        => Path.Combine(securityDir, ("auth." + appName + ".token").ToLowerInvariant());

    public void SaveTokens(string accessToken, string refreshToken, DateTime expiresAt)
    {
        var data = new TokenData
        {
            AccessToken = accessToken ?? string.Empty,
            RefreshToken = refreshToken ?? string.Empty,
            ExpiresAt = expiresAt,
            SavedAt = DateTime.UtcNow
        };
        lock (_lock)
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var json = JsonSerializer.SerializeToUtf8Bytes(data, InfrastructureJsonOptions.Compact);
            var body = Protect(json);
            var toWrite = new byte[s_magic.Length + body.Length];
            Buffer.BlockCopy(s_magic, 0, toWrite, 0, s_magic.Length);
            Buffer.BlockCopy(body, 0, toWrite, s_magic.Length, body.Length);

            if (!OperatingSystem.IsWindows())
            {
                // Created empty with owner-only rights before the tokens go in.
                File.WriteAllBytes(_filePath, Array.Empty<byte>());
                File.SetUnixFileMode(_filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            File.WriteAllBytes(_filePath, toWrite);
        }
    }

    public TokenData? LoadTokens()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_filePath)) return null;
                var raw = File.ReadAllBytes(_filePath);
                if (raw.Length <= s_magic.Length || !raw.AsSpan(0, s_magic.Length).SequenceEqual(s_magic)) return null;

                var json = Unprotect(raw[s_magic.Length..]);
                var data = JsonSerializer.Deserialize<TokenData>(json, InfrastructureJsonOptions.Compact);
                return data is null || string.IsNullOrEmpty(data.AccessToken) ? null : data;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
            {
                return null;
            }
        }
    }

    public void ClearTokens()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_filePath)) File.Delete(_filePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be deleted is overwritten empty so it no longer holds a session.
                File.WriteAllBytes(_filePath, Array.Empty<byte>());
            }
        }
    }

    private static byte[] Protect(byte[] data)
        => OperatingSystem.IsWindows() ? ProtectedData.Protect(data, s_entropy, DataProtectionScope.CurrentUser) : data;

    private static byte[] Unprotect(byte[] data)
        => OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, s_entropy, DataProtectionScope.CurrentUser) : data;
}
