// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into the
// plain (non-Windows) target of IxveLor.Infrastructure so that the stores that seal their files with
// DPAPI (OfflineViewStore, LastLoginStore) work where the logic runs under test. DPAPI itself exists
// only on Windows; the -windows target keeps the real one. Only the members the product calls.
// It seals with AES-GCM under a random key kept per user in a key file, and binds the optional
// entropy as associated data, so a wrong entropy or a tampered blob fails like DPAPI does, with a
// CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        using (var aes = new AesGcm(Key(scope), TagSize))
        {
            aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        }
        nonce.CopyTo(sealedData, 0);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    // One 256-bit key per scope, created on first use and kept in the user's data folder.
    private static byte[] Key(DataProtectionScope scope)
    {
        var root = Environment.GetEnvironmentVariable("IXVELOR_DATA_DIR");
        if (string.IsNullOrEmpty(root))
            root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        var path = Path.Combine(root, "dpapi-stand-in", scope + ".key");
        lock (KeyLock)
        {
            if (File.Exists(path))
                return File.ReadAllBytes(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            return key;
        }
    }
}
