/*
 * Decides whether a licence check passes by combining two tests. The first is whether an API key
 * equals this machine's hardware fingerprint, with a vendor-based override. The second is whether
 * a server-supplied time is plausible against the local UTC clock. Validate runs ValidateKey and
 * then CheckTimestamp, which forwards to EvaluateTimestamp, and succeeds only if both pass. One
 * HardwareFingerprint, created in the constructor, supplies the fingerprint, its summary and the
 * hardware checks, and results come back in plain mutable holders.
 */
using System;
using System.Collections.Generic;
using App.Strings;

namespace Licensing
{
	/// <summary>
	/// Implements clock safety checks for licence validation.
	/// </summary>
	internal sealed class LicenseValidator
	{
		/// <summary>
		/// Tolerance for server time running ahead of local UTC; only the future-time rejection in
		/// EvaluateTimestamp uses it.
		/// </summary>
		private static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(5);
		/// <summary>
		/// Largest accepted gap in either direction between local and server time when no future
		/// expiry is known; internal so other code can read the same limit.
		/// </summary>
		internal static readonly TimeSpan MaxOfflineAge = TimeSpan.FromHours(24);

		private readonly IxveLor.SDK.ILicenseLogger? _logger;
		private readonly HardwareFingerprint _machineVault;

		public LicenseValidator(IxveLor.SDK.ILicenseLogger? logger = null)
		{
			_logger = logger;
			_machineVault = new HardwareFingerprint(logger);
		}

		/// <summary>
		/// True only when binding has succeeded before and the vendor id differs, ignoring case,
		/// from one fixed cached string; a null vendor id counts as different.
		/// </summary>
		internal static bool IsEnforced(bool hasEverSucceededSoFar, string vendorIdUsedForPublicKeyResolution)
		{
			return hasEverSucceededSoFar && !string.Equals(vendorIdUsedForPublicKeyResolution, StringCache.GetString257(), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Checks the key binding to this machine.
		/// A mismatch is accepted when the vendor matches the fingerprint summary on valid hardware.
		/// </summary>
		public KeyCheckResult ValidateKey(string? apiKey, string? vendorId = null, bool hasEverSucceededSoFar = true)
		{
			// Before any success, an empty key passes outright and a non-empty key passes only on
			// a case-insensitive fingerprint match, with no vendor override and no logging.
			if (!hasEverSucceededSoFar)
			{
				if (string.IsNullOrEmpty(apiKey))
				{
					return new KeyCheckResult { IsValid = true };
				}

				var persistedHash = _machineVault.GetFingerprint();
				var persistedMatch = string.Equals(persistedHash, apiKey, StringComparison.OrdinalIgnoreCase);
				return new KeyCheckResult { IsValid = persistedMatch, LicenseKey = apiKey, MachineId = persistedHash };
			}

			if (string.IsNullOrEmpty(apiKey))
			{
				_logger?.Warning(StringCache.GetString258());
				return new KeyCheckResult { IsValid = false, IsOffline = false };
			}

			// Binding means the key string equals the current fingerprint, compared ordinally
			// ignoring case.
			var currentHash = _machineVault.GetFingerprint();
			var bindingValid = string.Equals(currentHash, apiKey, StringComparison.OrdinalIgnoreCase);

			if (!bindingValid)
			{
				var hasVendor = !string.IsNullOrEmpty(vendorId);
				var hardwareValid = _machineVault.IsHardwareValid();
				var summary = _machineVault.GetFingerprintSummary();
				var vendorMatches = hasVendor && string.Equals(summary, vendorId, StringComparison.OrdinalIgnoreCase);
				IxveLor.SDK.IxveLorLicense.WriteDiagnostic($"{StringCache.GetString259()}{(hasVendor ? StringCache.GetString261() : StringCache.GetString260())}{StringCache.GetString199()}" +
					$"{StringCache.GetString262()}{hardwareValid}{StringCache.GetString263()}{vendorMatches}{StringCache.GetString199()}" +
					$"{StringCache.GetString264()}{_machineVault.HasMacAddress()}{StringCache.GetString199()}" +
					$"{StringCache.GetString265()}{Abbreviate(summary)}{StringCache.GetString266()}{Abbreviate(vendorId)}");

				// The override needs all three: a non-empty vendor id, valid hardware, and a
				// fingerprint summary equal to the vendor id. The result then carries no key or
				// machine id, unlike the normal return.
				if (hasVendor && hardwareValid && vendorMatches)
				{
					IxveLor.SDK.IxveLorLicense.WriteDiagnostic(StringCache.GetString267());
					_logger?.Info(StringCache.GetString267());
					return new KeyCheckResult { IsValid = true };
				}
			}

			// Still unbound because the override did not apply; key and fingerprint are cut to 16
			// characters plus a suffix before logging.
			if (!bindingValid)
			{
				var fingerprint = apiKey.Length > 16
					? apiKey.Substring(0, 16) + StringCache.GetString268()
					: apiKey;
				var previousFinger = currentHash.Length > 16
					? currentHash.Substring(0, 16) + StringCache.GetString268()
					: currentHash;
				_logger?.Warning(StringCache.GetString269() + fingerprint + StringCache.GetString270() + previousFinger);
			}

			return new KeyCheckResult { IsValid = bindingValid, LicenseKey = apiKey, MachineId = currentHash, IsOffline = false };
		}

		/// <summary>
		/// Checks online time for clock tampering.
		/// </summary>
		/// <param name="onlineTime">The time retrieved from server</param>
		public TimestampCheckResult CheckTimestamp(DateTime onlineTime)
		{
			return EvaluateTimestamp(onlineTime, null);
		}

		/// <summary>
		/// Checks online time for clock tampering.
		/// An offline age check applies only when no future expiry is known.
		/// </summary>
		public TimestampCheckResult CheckTimestamp(DateTime onlineTime, DateTime? expiryAt)
		{
			return EvaluateTimestamp(onlineTime, expiryAt);
		}

		private TimestampCheckResult EvaluateTimestamp(DateTime onlineTime, DateTime? expiryAt)
		{
			// Age is now minus online time, so it is positive when the server time lies in the
			// past. DateTime comparison ignores Kind, so onlineTime is expected in UTC.
			var now = DateTime.UtcNow;
			var diff = now - onlineTime;
			var absDiff = diff.Duration(); // Absolute value for timezone independence

			// Online time must not be ahead of local time beyond the allowed skew
			if (onlineTime > now.Add(AllowedClockSkew))
			{
				_logger?.Warning($"{StringCache.GetString271()}{onlineTime.ToString(StringCache.GetString272())}{StringCache.GetString273()}{now.ToString(StringCache.GetString272())}");
				return new TimestampCheckResult
				{
					IsAcceptable = false,
					Age = diff,
					Status = ResultKind.Partial
				};
			}

			// Checked after the future test, so a far-future time reports Partial rather than
			// Missing. A future expiry skips this test: onlineTime 30 hours old with no expiry
			// gives absDiff 30h > 24h and fails, while the same time with expiry tomorrow passes.
			if (!(expiryAt.HasValue && expiryAt.Value > now) && absDiff > MaxOfflineAge)
			{
				_logger?.Warning($"{StringCache.GetString274()}{absDiff.TotalHours.ToString(StringCache.GetString156())}{StringCache.GetString275()}");
				return new TimestampCheckResult
				{
					IsAcceptable = false,
					Age = diff,
					Status = ResultKind.Missing
				};
			}

			if (absDiff > TimeSpan.FromMinutes(1))
			{
				_logger?.Debug($"{StringCache.GetString276()}{diff.TotalMinutes.ToString(StringCache.GetString156())}{StringCache.GetString277()}");
			}

			// Accepted results leave Status at its default value; differences over one minute are
			// only logged.
			return new TimestampCheckResult { IsAcceptable = true, Age = diff };
		}

		/// <summary>
		/// Null or empty gives a fixed placeholder; a 20-character value prints as its first 16
		/// characters plus a suffix.
		/// </summary>
		private static string Abbreviate(string? value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				if (value.Length > 16)
				{
					return value.Substring(0, 16) + StringCache.GetString19();
				}
				return value;
			}
			return StringCache.GetString278();
		}

		/// <summary>
		/// Combined verification: key binding + time check.
		/// </summary>
		/// <param name="apiKey">API key to verify</param>
		/// <param name="onlineTime">Online time verification</param>
		/// <param name="expiryAt">Optional licence expiry</param>
		/// <param name="vendorId">Vendor context for the binding check</param>
		/// <param name="hasEverSucceededSoFar">Whether binding has succeeded previously in this process/cache scope</param>
		/// <returns>Combined result with success status and failure details</returns>
		public LicenseCheckResult Validate(string? apiKey, DateTime onlineTime, DateTime? expiryAt = null, string? vendorId = null, bool hasEverSucceededSoFar = true)
		{
			// Both checks always run, even when the key fails, so TimestampResult is always filled
			// in.
			var apiResult = ValidateKey(apiKey, vendorId, hasEverSucceededSoFar);
			var timeResult = CheckTimestamp(onlineTime, expiryAt);

			var success = apiResult.IsValid && timeResult.IsAcceptable;

			if (!success)
			{
				var failures = new List<string>();
				if (!apiResult.IsValid) failures.Add(StringCache.GetString279());
				if (!timeResult.IsAcceptable) failures.Add($"{StringCache.GetString280()}{timeResult.Status}");
				_logger?.Warning(StringCache.GetString281() + string.Join(StringCache.GetString199(), failures));
			}

			return new LicenseCheckResult
			{
				IsAcceptable = success,
				KeyResult = apiResult,
				TimestampResult = timeResult
			};
		}
	}

	/// <summary>
	/// Mutable result holders with no validation; unset members keep their defaults (false, null,
	/// zero time span).
	/// </summary>
	internal class KeyCheckResult
	{
		private bool _isValid;
		private string _licenseKey;
		private string _machineId;
		private bool _isOffline;

		public bool IsValid { get => _isValid; set => _isValid = value; }
		public string LicenseKey { get => _licenseKey; set => _licenseKey = value; }
		public string MachineId { get => _machineId; set => _machineId = value; }
		public bool IsOffline { get => _isOffline; set => _isOffline = value; }
	}

	internal class TimestampCheckResult
	{
		private bool _isAcceptable;
		private TimeSpan _age;
		private ResultKind _status;

		public bool IsAcceptable { get => _isAcceptable; set => _isAcceptable = value; }
		public TimeSpan Age { get => _age; set => _age = value; }
		public ResultKind Status { get => _status; set => _status = value; }
	}

	internal class LicenseCheckResult
	{
		private bool _isAcceptable;
		private KeyCheckResult _keyResult;
		private TimestampCheckResult _timestampResult;

		public bool IsAcceptable { get => _isAcceptable; set => _isAcceptable = value; }
		public KeyCheckResult KeyResult { get => _keyResult; set => _keyResult = value; }
		public TimestampCheckResult TimestampResult { get => _timestampResult; set => _timestampResult = value; }
	}
}
