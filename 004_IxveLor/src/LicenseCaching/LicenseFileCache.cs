using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Strings;
using Licensing;
using IxveLor.SDK;
using IxveLor.SDK.Internal;

namespace LicenseCaching
{
	/// <summary>
	/// File-based cache for signed license responses.
	/// Entries are protected with DPAPI (current user) and entropy derived from the hardware fingerprint.
	/// </summary>
	internal sealed class LicenseFileCache : ILicenseCacheStore
	{
		/// <summary>
		/// One lock per instance guards every file operation. Two instances that point at the same
		/// directory do not share it.
		/// </summary>
		private readonly object _lock = new object();
		private readonly string _cacheDirectory;
		private readonly ILicenseLogger? _logger;
		private HardwareFingerprint? _fingerprintGenerator;

		/// <summary>
		/// Initializes the license file cache.
		/// </summary>
		/// <param name="cacheDirectory">Optional cache directory path.</param>
		/// <param name="logger">Optional logger for cache operations</param>
		public LicenseFileCache(string? cacheDirectory = null, ILicenseLogger? logger = null)
			: this(cacheDirectory, logger, fingerprintGenerator: null)
		{
		}

		internal LicenseFileCache(string? cacheDirectory, ILicenseLogger? logger, HardwareFingerprint? fingerprintGenerator)
		{
			_logger = logger;
			_fingerprintGenerator = fingerprintGenerator;
			// The default location sits under the SDK data directory. The directory is created
			// eagerly, and a failure is only logged, so later reads and writes fail on their own.
			_cacheDirectory = cacheDirectory ?? Path.Combine(DataPaths.ResolveDataDirectory(), StringCache.GetString322(), StringCache.GetString697());

			EnsureDirectory();
		}

		/// <summary>
		/// Gets the cache directory path.
		/// </summary>
		internal string CacheDirectory => _cacheDirectory;

		/// <summary>
		/// Saves the signed license response to cache.
		/// </summary>
		public void StoreLicense(string apiKey, SignedLicenseCache response)
		{
			if (string.IsNullOrEmpty(apiKey) || response == null)
				return;

			// The C# lock is re-entrant on the same thread, which lets this method call
			// LoadLicense and SaveLicense call this method while the lock is already held.
			lock (_lock)
			{
				try
				{
					var cacheFile = GetCachePath(apiKey);
					var path = Path.Combine(_cacheDirectory, cacheFile);

					// Serialize and encrypt
					var json = JsonSerializer.Serialize(response);
					// The ciphertext can only be read by the same Windows user with the same
					// fingerprint summary. A change in hardware makes every existing file
					// unreadable.
					var encrypted = Encrypt(Encoding.UTF8.GetBytes(json));

					File.WriteAllBytes(path, encrypted);
					_logger?.Debug(StringCache.GetString698() + MaskApiKey(apiKey));

					// Reads the file back straight away to confirm the round trip. A file that is
					// missing, or a payload whose length differs, is reported as a diagnostic but
					// not treated as an error.
					var loaded = LoadLicense(apiKey);
					// The read-back goes through LoadLicense. Because the file now exists,
					// migration cannot trigger here.
					if (loaded == null || loaded.Payload.Length != response.Payload.Length)
					{
						IxveLorLicense.WriteDiagnostic($"{StringCache.GetString699()}{MaskApiKey(apiKey)}{StringCache.GetString12()}{StringCache.GetString700()}{response.Payload.Length}{StringCache.GetString701()}{(loaded == null ? StringCache.GetString703() : loaded.Payload.Length.ToString() + StringCache.GetString702())}{StringCache.GetString106()}" +
							$"{StringCache.GetString704()}{json.Length}{StringCache.GetString705()}{encrypted.Length}{StringCache.GetString706()}");
					}
					else
					{
						IxveLorLicense.WriteDiagnostic($"{StringCache.GetString707()}{MaskApiKey(apiKey)}{StringCache.GetString708()}{response.Payload.Length}{StringCache.GetString199()}{StringCache.GetString709()}{response.Signature.Length}{StringCache.GetString702()}");
					}
				}
				catch (Exception ex)
				{
					// All failures, including encryption and I/O, are swallowed and logged. The
					// caller gets no signal that the store failed.
					_logger?.Warning(StringCache.GetString710() + ex.Message);
				}
			}
		}

		/// <summary>
		/// Updates per-event metadata in the cached response and stores it again.
		/// </summary>
		public void SaveLicense(string apiKey, string licenseKey, DateTime validTo, DateTime? hardExpiryAt, long licenseVersion)
		{
			// Rewrites the three clock fields only when the cached Signature equals licenseKey
			// under an ordinal comparison. Otherwise nothing is written.
			if (string.IsNullOrEmpty(apiKey))
				return;

			lock (_lock)
			{
				var cached = LoadLicense(apiKey);
				if (cached == null || !string.Equals(cached.Signature, licenseKey, StringComparison.Ordinal))
					return;

				// The parameters go into fields with different names: validTo into
				// ClockHighWaterUtc, hardExpiryAt into ClockLastSeenUtc, and licenseVersion into
				// ClockBackwardTicks.
				cached.ClockHighWaterUtc = validTo;
				cached.ClockLastSeenUtc = hardExpiryAt;
				cached.ClockBackwardTicks = licenseVersion;
				this.StoreLicense(apiKey, cached);
			}
		}

		/// <summary>
		/// Reads the cached response without migration.
		/// Returns null if the file is missing, empty or cannot be decrypted.
		/// </summary>
		internal SignedLicenseCache? ReadCache(string apiKey)
		{
			if (string.IsNullOrEmpty(apiKey))
				return null;

			lock (_lock)
			{
				try
				{
					var path = Path.Combine(_cacheDirectory, GetCachePath(apiKey));
					if (!File.Exists(path))
						return null;

					var encrypted = File.ReadAllBytes(path);
					// An empty file counts as absent. A decrypt or JSON failure is caught below
					// and also returns null.
					return encrypted.Length == 0 ? null : DecodeCache(encrypted);
				}
				catch (Exception ex)
				{
					_logger?.Debug($"{StringCache.GetString711()}{MaskApiKey(apiKey)}{StringCache.GetString712()}{_cacheDirectory}{StringCache.GetString713()}{ex.GetType().Name}");
					return null;
				}
			}
		}

		/// <summary>
		/// Loads the cached response for local use.
		/// Returns null if the file is missing, empty or decryption fails.
		/// </summary>
		public SignedLicenseCache? LoadLicense(string apiKey)
		{
			if (string.IsNullOrEmpty(apiKey))
				return null;

			lock (_lock)
			{
				try
				{
					var cacheFile = GetCachePath(apiKey);
					var path = Path.Combine(_cacheDirectory, cacheFile);

					// Migration runs only when the current file is missing. Once the current file
					// exists, any legacy file is ignored.
					if (!File.Exists(path))
					{
						// Migrate only when the current cache file is missing.
						var migratedResponse = TryMigrateLegacyCache(apiKey, path);
						return migratedResponse;
					}

					var encrypted = File.ReadAllBytes(path);
					if (encrypted.Length == 0)
						return null;

					var response = DecodeCache(encrypted);
					_logger?.Debug(StringCache.GetString714() + MaskApiKey(apiKey));
					return response;
				}
				catch (Exception ex)
				{
					_logger?.Warning(StringCache.GetString715() + ex.Message);
					return null;
				}
			}
		}

		/// <summary>
		/// Copies a legacy cache file to the current cache path once per API key.
		/// </summary>
		private SignedLicenseCache? TryMigrateLegacyCache(string apiKey, string targetPath)
		{
			var markerPath = Path.Combine(_cacheDirectory, GetMigrationMarkerPath(apiKey));
			if (File.Exists(markerPath))
			{
				_logger?.Debug(StringCache.GetString716() + MaskApiKey(apiKey));
				return null;
			}

			// Marker creation failures are only logged. When it fails, the next load tries
			// migration again.
			CreateMigrationMarker(markerPath);

			var legacyPath = Path.Combine(_cacheDirectory, GetLegacyCachePath(apiKey));
			if (!File.Exists(legacyPath))
			{
				_logger?.Debug(StringCache.GetString716() + MaskApiKey(apiKey));
				return null;
			}

			var encrypted = File.ReadAllBytes(legacyPath);
			if (encrypted.Length == 0)
				return null;

			SignedLicenseCache? migrated;
			try
			{
				migrated = DecodeCache(encrypted);
			}
			catch (Exception ex)
			{
				_logger?.Debug(StringCache.GetString717() + MaskApiKey(apiKey) + StringCache.GetString718() + ex.GetType().Name);
				return null;
			}

			if (migrated != null)
			{
				try
				{
					// The raw encrypted bytes are copied without re-encrypting them. The legacy
					// file must therefore use the same DPAPI scope and entropy as the current one.
					File.WriteAllBytes(targetPath, encrypted);
					IxveLorLicense.WriteDiagnostic(StringCache.GetString719() + MaskApiKey(apiKey) + StringCache.GetString720() + Path.GetFileName(targetPath));
				}
				catch (Exception ex)
				{
					_logger?.Warning(StringCache.GetString721() + ex.Message);
				}
			}

			// Returns the decoded entry even when the copy to the current path failed, so the
			// caller still gets a usable result this time.
			return migrated;
		}

		private void CreateMigrationMarker(string path)
		{
			try
			{
				File.WriteAllBytes(path, new byte[0]);
			}
			catch (Exception ex)
			{
				_logger?.Warning(StringCache.GetString722() + ex.Message);
			}
		}

		private SignedLicenseCache? DecodeCache(byte[] encryptedData)
		{
			var plainData = Decrypt(encryptedData);
			// Unprotect throws if the user or entropy differs. Callers catch this and return null.
			return JsonSerializer.Deserialize<SignedLicenseCache>(Encoding.UTF8.GetString(plainData));
		}

		/// <summary>
		/// Checks if the cached response is still within its validity period.
		/// </summary>
		public bool Validate(SignedLicenseCache? cached)
		{
			if (cached == null)
				return false;

			if (cached.CacheValidUntil < DateTime.UtcNow)
			{
				_logger?.Debug(StringCache.GetString723());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Check if cache is still within its validity period.
		/// </summary>
		internal static bool IsValid2(SignedLicenseCache? cached)
		{
			// Returns the same answer as Validate but without logging. The boundary is inclusive,
			// so an entry valid until exactly now still passes.
			return cached != null && cached.CacheValidUntil >= DateTime.UtcNow;
		}

		/// <summary>
		/// Deletes all cache files kept for the specified API key.
		/// </summary>
		public void Refresh(string? apiKey)
		{
			if (string.IsNullOrEmpty(apiKey))
				return;

			lock (_lock)
			{
				// Each file is deleted in its own try block, so one failure does not stop the
				// others from being removed.
				foreach (var cacheFile in new[] { GetCachePath(apiKey), GetAuxiliaryCachePath(apiKey), GetLegacyCachePath(apiKey) })
				{
					try
					{
						var path = Path.Combine(_cacheDirectory, cacheFile);
						if (File.Exists(path))
						{
							File.Delete(path);
							_logger?.Debug(StringCache.GetString724() + cacheFile + StringCache.GetString725() + MaskApiKey(apiKey));
						}
					}
					catch (Exception ex)
					{
						_logger?.Warning(StringCache.GetString726() + cacheFile + StringCache.GetString12() + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Clears the cached response for the specified API key.
		/// </summary>
		public void Evict(string? apiKey)
		{
			if (string.IsNullOrEmpty(apiKey))
				return;

			lock (_lock)
			{
				try
				{
					var cacheFile = GetCachePath(apiKey);
					var path = Path.Combine(_cacheDirectory, cacheFile);

					if (File.Exists(path))
					{
						File.Delete(path);
						_logger?.Debug(StringCache.GetString727() + MaskApiKey(apiKey));
					}
				}
				catch (Exception ex)
				{
					_logger?.Warning(StringCache.GetString728() + ex.Message);
				}
			}
		}

		/// <summary>
		/// Clears all cache files in the cache directory.
		/// </summary>
		public void Clear()
		{
			lock (_lock)
			{
				try
				{
					if (Directory.Exists(_cacheDirectory))
					{
						// Only files matching the StringCache pattern are deleted, and
						// subdirectories are left alone.
						var files = Directory.GetFiles(_cacheDirectory, StringCache.GetString729());
						foreach (var file in files)
						{
							File.Delete(file);
						}
						_logger?.Info(StringCache.GetString730());
					}
				}
				catch (Exception ex)
				{
					_logger?.Warning(StringCache.GetString731() + ex.Message);
				}
			}
		}

		// ========== Private Methods ==========

		/// <summary>
		/// Ensures cache directory exists.
		/// </summary>
		private void EnsureDirectory()
		{
			try
			{
				if (!Directory.Exists(_cacheDirectory))
				{
					Directory.CreateDirectory(_cacheDirectory);
				}
			}
			catch (Exception ex)
			{
				_logger?.Warning(StringCache.GetString732() + ex.Message);
			}
		}

		/// <summary>
		/// Gets the cache filename for an API key.
		/// Uses SHA256 hash of API key for privacy and deterministic access across process restarts.
		/// </summary>
		private static string GetCachePath(string apiKey)
		{
			return HashApiKey(apiKey) + StringCache.GetString733();
		}

		private static string GetAuxiliaryCachePath(string apiKey)
		{
			return HashApiKey(apiKey) + StringCache.GetString734();
		}

		private static string GetLegacyCachePath(string apiKey)
		{
			return HashApiKey(apiKey) + StringCache.GetString735();
		}

		private static string GetMigrationMarkerPath(string apiKey)
		{
			return HashApiKey(apiKey) + StringCache.GetString736();
		}

		/// <summary>
		/// Creates SHA256 hash of API key for cache filename.
		/// </summary>
		private static string HashApiKey(string apiKey)
		{
			using var sha = SHA256.Create();
			// Keeps the first 16 hex characters, which is 64 bits of the hash. Different keys
			// could in principle share a file name.
			return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(apiKey)))
				.Replace(StringCache.GetString21(), StringCache.GetString22())
				.Substring(0, 16)
				.ToLowerInvariant();
		}

		public void ClearAll()
		{
			// This only creates the fingerprint generator and computes the summary. It deletes
			// nothing.
			GetFingerprintGenerator().GetFingerprintSummary();
		}

		private HardwareFingerprint GetFingerprintGenerator()
		{
			return _fingerprintGenerator ??= new HardwareFingerprint(_logger);
		}

		/// <summary>
		/// Derives the protection entropy from machine-specific information.
		/// Uses SHA256 hash of the hardware fingerprint summary.
		/// </summary>
		private byte[] GetEncryptionKey()
		{
			var fingerprint = GetFingerprintGenerator();
			using var sha = SHA256.Create();
			// The entropy is the SHA-256 of the fingerprint summary, so any change to that summary
			// makes every cache file undecryptable.
			return sha.ComputeHash(Encoding.UTF8.GetBytes(fingerprint.GetFingerprintSummary()));
		}

		/// <summary>
		/// Encrypts data with Windows DPAPI (DataProtectionScope.CurrentUser) and machine-specific entropy.
		/// </summary>
		private byte[] Encrypt(byte[] plainData)
		{
			var key = GetEncryptionKey();
			return ProtectedData.Protect(plainData, key, DataProtectionScope.CurrentUser);
		}

		/// <summary>
		/// Decrypts data with Windows DPAPI (DataProtectionScope.CurrentUser) and machine-specific entropy.
		/// </summary>
		private byte[] Decrypt(byte[] encryptedData)
		{
			var key = GetEncryptionKey();
			return ProtectedData.Unprotect(encryptedData, key, DataProtectionScope.CurrentUser);
		}

		/// <summary>
		/// Masks API key for logging (shows first 4 and last 4 chars).
		/// </summary>
		private static string MaskApiKey(string? apiKey)
		{
			// Keys shorter than 8 characters are fully hidden. For example, a 12-character key
			// shows its first 4 and last 4 characters around the separator.
			if (string.IsNullOrEmpty(apiKey) || apiKey.Length < 8)
				return StringCache.GetString737();
			return apiKey.Substring(0, 4) + StringCache.GetString268() + apiKey.Substring(apiKey.Length - 4);
		}
	}
}
