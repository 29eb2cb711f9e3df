/*
 * Wraps a PublicKeyCache and passes key import, signature checks and cached-license restoration to
 * it, adding disposal checks and a debug log line. The cache is created in the constructor from an
 * optional logger and storage path, and it is disposed together with the client.
 */
#pragma warning disable CA1510

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using App.Strings;
using IxveLor.SDK;
using IxveLor.SDK.Internal;

namespace Licensing;

internal sealed class LicenseClient : IDisposable
{
    private readonly IxveLor.SDK.ILicenseLogger? logger;
    private readonly PublicKeyCache keyCache;
    private bool disposed;

    public LicenseClient(IxveLor.SDK.ILicenseLogger? logger = null)
        : this(logger, null)
    {
    }

    internal LicenseClient(IxveLor.SDK.ILicenseLogger? logger, string? storagePath)
    {
        this.logger = logger;
        keyCache = new PublicKeyCache(logger, storagePath);
    }

    [SpecialName]
    public int GetCount() => keyCache.CurrentVersion();
    [SpecialName]
    public bool HasValidLicense() => keyCache.HasKeys();

    public string CurrentPayload
    {
        get
        {
            return keyCache.CurrentPem;
        }
    }

    [SpecialName]
    public int GetState() => keyCache.KeyCount();

    public void LoadLicense(string thumbprint) => keyCache.AddTrustedThumbprint(thumbprint);

    public void StoreLicense(string pem, int version, string? thumbprint = null)
    {
        ThrowIfDisposed();
        keyCache.ImportPublicKey(pem, version, thumbprint);
    }

    public void Import(IEnumerable<PublicKeyCache.KeyImport> keys)
    {
        ThrowIfDisposed();
        keyCache.ImportKeys(keys);
    }

    public bool Validate(string payload, string signature, int keyVersion)
    {
        ThrowIfDisposed();
        return keyCache.IsValidSignature(payload, signature, keyVersion);
    }

    /// <summary>
    /// Lets the key cache search for a key that verifies the signature and report that key's
    /// version through keyVersion.
    /// </summary>
    public bool Validate(string payload, string signature, out int? keyVersion)
    {
        ThrowIfDisposed();
        return keyCache.TryVerifySignature(payload, signature, out keyVersion);
    }

    /// <summary>
    /// A null record gives false without touching the key cache; otherwise the cache's own check of
    /// the record decides.
    /// </summary>
    public bool TryRestore(SignedLicenseCache cache)
    {
        if (cache == null)
        {
            return false;
        }
        return keyCache.VerifyCachedLicense(cache);
    }

    public SyncState Activate(string payload, string signature, int keyVersion)
    {
        ThrowIfDisposed();
        return keyCache.VerifySignature(payload, signature, keyVersion);
    }

    public SyncState Activate(SignedLicenseCache cache)
    {
        return keyCache.VerifyCachedLicenseResult(cache);
    }

    /// <summary>
    /// Tries the key version stored in the record first. If that fails, it logs the version at
    /// debug level and falls back to the key cache's search across keys. keyVersion stays null when
    /// the record is null.
    /// </summary>
    public bool TryRestore(SignedLicenseCache cache, out int? keyVersion)
    {
        keyVersion = null;
        if (cache == null)
        {
            return false;
        }
        if (keyCache.IsValidSignature(cache.Payload, cache.Signature, cache.KeyVersion))
        {
            keyVersion = cache.KeyVersion;
            return true;
        }
        IxveLor.SDK.ILicenseLogger? currentLogger = logger;
        if (currentLogger != null)
        {
            currentLogger.Debug($"{StringCache.GetString336()}{cache.KeyVersion}{StringCache.eM()}");
        }
        return keyCache.TryVerifySignature(cache.Payload, cache.Signature, out keyVersion);
    }

    public void RecordClockSkew(int version)
    {
        ThrowIfDisposed();
        keyCache.RemoveKeysBelow(version);
    }

    /// <summary>
    /// Called by the import, verification, Activate-by-payload and clock-skew methods; the getters,
    /// LoadLicense, both TryRestore overloads and Activate from a record do not call it.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(StringCache.em());
        }
    }

    /// <summary>
    /// Calls after the first do nothing. The flag is set only after the cache is disposed, so an
    /// exception from the cache leaves the client not disposed.
    /// </summary>
    public void Dispose()
    {
        if (!disposed)
        {
            keyCache.Dispose();
            disposed = true;
        }
    }
}
