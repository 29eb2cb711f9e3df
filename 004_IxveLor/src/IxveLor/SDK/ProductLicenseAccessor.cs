/*
 * Exposes the license state of one product by reading, on every property access, whatever
 * IxveLorLicense currently stores for this product key, so the instance holds no snapshot and two
 * reads can disagree. When no result is stored, the properties fall back to false, Unknown, null
 * or an empty list. WhenReadyAsync and WaitUntilReady wait on the shared pending verdict for the
 * key. The feature-key methods read the cached feature bundle through ResolveFeatureKey. The
 * Protect and Require helpers gate a delegate on IsValid, HasFeature or CheckLimit. Session,
 * refresh and usage calls go straight to IxveLorLicense with this key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Contracts.Licensing;
using Licensing;

namespace IxveLor.SDK
{
	/// <summary>Handle лицензии одного продукта.</summary>
	public sealed class ProductLicenseAccessor
	{
		/// <summary>
		/// Key for every IxveLorLicense lookup made by this accessor; the constructor guarantees it
		/// is never null.
		/// </summary>
		private readonly string productKey;
		
		internal ProductLicenseAccessor(string productKey)
		{
			this.productKey = productKey ?? throw new ArgumentNullException(nameof(productKey));
		}
		
		public string ProductKey => productKey;
		
		/// <summary>
		/// Fetched anew on each access; methods that read several fields copy it into a local first
		/// so that they all see one result.
		/// </summary>
		private LicenseResult CachedResult => IxveLorLicense.GetStoredResult(productKey);
		
		public bool IsValid => CachedResult?.IsValid ?? false;
		
		public PlanTier PlanTier => CachedResult?.PlanTier ?? PlanTier.Unknown;
		
		public BillingModel BillingModel => CachedResult?.BillingModel ?? BillingModel.Unknown;
		
		public LicenseMode LicenseMode => CachedResult?.LicenseMode ?? LicenseMode.Unknown;
		
		/// <summary>
		/// Unlike Features, this yields null rather than an empty collection when nothing is
		/// cached, so callers must check for null.
		/// </summary>
		public IReadOnlyDictionary<string, int> FeatureLimits => CachedResult?.FeatureLimits;
		
		public string SessionToken => IxveLorLicense.GetSessionToken(productKey);
		
		public DateTime? SessionExpiresAt => IxveLorLicense.GetSessionExpiry(productKey);
		
		/// <summary>
		/// True only for a non-null, non-empty token; the token is fetched again here rather than
		/// read from SessionToken.
		/// </summary>
		public bool HasActiveSession => !string.IsNullOrEmpty(IxveLorLicense.GetSessionToken(productKey));
		
		public DateTime? ExpiresAt => CachedResult?.ExpiresAt;
		
		public int? DaysRemaining => CachedResult?.DaysRemaining;
		
		public bool IsInGracePeriod => CachedResult?.IsInGracePeriod ?? false;
		
		public bool IsOfflineMode => CachedResult?.IsOfflineMode ?? false;
		
		public IReadOnlyList<string> Features => CachedResult?.Features ?? Array.Empty<string>();
		
		public LicenseResult LastResult => CachedResult;
		
		/// <summary>
		/// A cached result returns at once; otherwise the pending verdict races a delay of timeout.
		/// If ct is cancelled, the delay completes first and WhenAny does not throw, so
		/// cancellation also yields NotCheckedYet rather than an exception.
		/// </summary>
		public async Task<LicenseResult> WhenReadyAsync(TimeSpan timeout, CancellationToken ct = default)
		{
			LicenseResult cached = CachedResult;
			if (cached != null)
			{
				return cached;
			}
			
			TaskCompletionSource<LicenseResult> atcs = IxveLorLicense.GetPendingVerdict(productKey);
			Task delay = Task.Delay(timeout, ct);
			Task completed = await Task.WhenAny(atcs.Task, delay).ConfigureAwait(false);
			
			if (completed != atcs.Task)
			{
				return LicenseResult.NotCheckedYet();
			}
			
			// Awaiting the finished task rethrows its exception if the verdict faulted or was
			// cancelled.
			return await atcs.Task.ConfigureAwait(false);
		}
		
		/// <summary>
		/// Blocks the calling thread; Task.Wait throws an AggregateException if the verdict task
		/// faults within the timeout.
		/// </summary>
		public LicenseResult WaitUntilReady(TimeSpan timeout)
		{
			LicenseResult cached = CachedResult;
			if (cached != null)
			{
				return cached;
			}
			
			TaskCompletionSource<LicenseResult> atcs = IxveLorLicense.GetPendingVerdict(productKey);
			if (!atcs.Task.Wait(timeout))
			{
				return LicenseResult.NotCheckedYet();
			}
			
			return atcs.Task.Result;
		}
		
		/// <summary>
		/// Maps the cached feature-bundle state to an availability value. Key material is non-null
		/// only for Available, and it is a cloned array, so callers can change it without touching
		/// the cache.
		/// </summary>
		private (FeatureKeyAvailability Availability, byte[] KeyMaterial) ResolveFeatureKey(string featureCode, string kid)
		{
			if (string.IsNullOrEmpty(featureCode) || string.IsNullOrEmpty(kid))
			{
				return (FeatureKeyAvailability.Unknown, null);
			}
			
			IxveLorLicense.FeatureCacheEntry keyBundle = IxveLorLicense.GetCachedFeatures(productKey);
			if (keyBundle == null)
			{
				return (FeatureKeyAvailability.Unknown, null);
			}
			
			// None and any unlisted state give Unknown, Loaded gives Unavailable, and Expired
			// gives Expired. Broken and Pending search the keys only while ExpiresAt2 is set and
			// later than now; otherwise they give Unavailable or Pending respectively.
			switch (keyBundle.Session())
			{
				case CacheEntryState.None:
					return (FeatureKeyAvailability.Unknown, null);
				case CacheEntryState.Loaded:
					return (FeatureKeyAvailability.Unavailable, null);
				case CacheEntryState.Expired:
					return (FeatureKeyAvailability.Expired, null);
				case CacheEntryState.Broken:
					// A null ExpiresAt2, or one exactly equal to UtcNow, already counts as lapsed.
					if (!keyBundle.ExpiresAt2().HasValue || keyBundle.ExpiresAt2().Value <= DateTime.UtcNow)
					{
						return (FeatureKeyAvailability.Unavailable, null);
					}
					return LookupKey();
				case CacheEntryState.Pending:
					if (!keyBundle.ExpiresAt2().HasValue || keyBundle.ExpiresAt2().Value <= DateTime.UtcNow)
					{
						return (FeatureKeyAvailability.Pending, null);
					}
					return LookupKey();
				default:
					return (FeatureKeyAvailability.Unknown, null);
			}
			
			(FeatureKeyAvailability Availability, byte[] KeyMaterial) LookupKey()
			{
				foreach (IxveLorLicense.FeatureKey entry in keyBundle.Bundles())
				{
					if (string.Equals(entry.Key(), featureCode, StringComparison.OrdinalIgnoreCase) &&
						string.Equals(entry.Secret(), kid, StringComparison.Ordinal))
					{
						return (FeatureKeyAvailability.Available, (byte[])entry.Data().Clone());
					}
				}
				
				foreach (string blocked in keyBundle.FeatureNames())
				{
					if (string.Equals(blocked, featureCode, StringComparison.OrdinalIgnoreCase))
					{
						return (FeatureKeyAvailability.Blocked, null);
					}
				}
				
				return (FeatureKeyAvailability.NotFound, null);
			}
		}

		/// <summary>Синхронное чтение локально кэшированных feature-key.</summary>
		public FeatureKeyAvailability GetFeatureKeyAvailability(string featureCode, string kid)
		{
			return this.ResolveFeatureKey(featureCode, kid).Availability;
		}
		
		/// <summary>
		/// material is null whenever the availability is anything other than Available.
		/// </summary>
		public bool TryGetFeatureKey(string featureCode, string kid, out byte[] material)
		{
			(FeatureKeyAvailability availability, byte[] keyMaterial) = this.ResolveFeatureKey(featureCode, kid);
			material = keyMaterial;
			return availability == FeatureKeyAvailability.Available;
		}
		
		public async Task<FeatureKeyLookup> GetFeatureKeyAsync(
			string featureCode,
			string kid,
			TimeSpan timeout,
			CancellationToken ct = default)
		{
			// The wait result is ignored, and a timeout is not an error; the lookup then reflects
			// whatever is cached at that moment.
			await this.WhenReadyAsync(timeout, ct).ConfigureAwait(false);
			(FeatureKeyAvailability availability, byte[] keyMaterial) = this.ResolveFeatureKey(featureCode, kid);
			return new FeatureKeyLookup(availability, keyMaterial);
		}
		
		/// <summary>Проверяет флаг функции в кэшированном результате.</summary>
		public bool HasFeature(string featureName)
		{
			if (string.IsNullOrEmpty(featureName)) return false;
			LicenseResult result = CachedResult;
			// Null, invalid or unchecked results all deny the feature.
			if (result?.IsValid != true) return false;
			if (result.Features == null) return false;
			
			foreach (string f in result.Features)
			{
				if (string.Equals(f, featureName, StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}
		
		/// <summary>Лимит пары feature_code:limit_code из того же кэшированного LicenseResult.</summary>
		public int? GetFeatureLimit(string featureCode, string limitCode)
		{
			if (string.IsNullOrEmpty(featureCode) || string.IsNullOrEmpty(limitCode)) return null;
			LicenseResult result = CachedResult;
			if (result?.FeatureLimits == null) return null;
			
			// For featureCode "export" and limitCode "rows", the key "export.rows" is tried before
			// "export:rows", so the dot form wins when both exist.
			string featureDotKey = featureCode + "." + limitCode;
			if (result.FeatureLimits.TryGetValue(featureDotKey, out int val)) return val;
			
			string featureLimitKey = featureCode + ":" + limitCode;
			if (result.FeatureLimits.TryGetValue(featureLimitKey, out val)) return val;
			
			return null;
		}
		
		/// <summary>Локальная проверка лимита.</summary>
		public bool CheckLimit(string featureCode, string limitCode, int actualValue)
		{
			LicenseResult result = CachedResult;
			// With nothing cached, the check does not deny; it denies only when a cached result is
			// invalid.
			if (result != null && result.IsValid != true) return false;
			
			int? limit = this.GetFeatureLimit(featureCode, limitCode);
			// No configured limit means unlimited. With a limit of 10, an actualValue of 10 passes
			// and 11 fails.
			if (limit == null) return true;
			
			return actualValue <= limit.Value;
		}
		
		/// <summary>
		/// Returns true even when action is null, as long as the license is valid.
		/// </summary>
		public bool Protect(Action action, Action onBlocked = null)
		{
			if (this.IsValid)
			{
				action?.Invoke();
				return true;
			}
			
			onBlocked?.Invoke();
			return false;
		}
		
		public bool Protect(Action action, Action<LicenseResult> onBlocked)
		{
			// The null check comes before the validity test, so it throws even for a valid
			// license.
			if (onBlocked == null) throw new ArgumentNullException(nameof(onBlocked));
			if (this.IsValid)
			{
				action?.Invoke();
				return true;
			}
			
			// The callback never receives null; with nothing cached it receives NotCheckedYet.
			onBlocked(CachedResult ?? LicenseResult.NotCheckedYet());
			return false;
		}
		
		public T Protect<T>(Func<T> action, Func<T> onBlocked = null)
		{
			if (this.IsValid)
			{
				return action != null ? action() : default;
			}
			
			// Both branches return default(T) when the chosen delegate is null.
			return onBlocked != null ? onBlocked() : default;
		}
		
		public void ProtectOrThrow(Action action)
		{
			if (!this.IsValid)
			{
				// If ThrowIfBlocked returns without throwing, the action still runs below.
				LicenseBlocker.ThrowIfBlocked(productKey, CachedResult);
			}
			action?.Invoke();
		}
		
		public bool RequireFeature(string featureName, Action action, Action onMissing = null)
		{
			if (this.HasFeature(featureName))
			{
				action?.Invoke();
				return true;
			}

			onMissing?.Invoke();
			return false;
		}
		
		public void RequireFeatureOrThrow(string featureName, Action action)
		{
			// HasFeature is evaluated before the call and passed in along with the cached result;
			// the action runs only if EnsureFeatureAvailable returns.
			LicenseVerifier.EnsureFeatureAvailable(featureName, CachedResult, this.HasFeature(featureName));
			action?.Invoke();
		}
		
		
		public bool RequireLimit(string featureCode, string limitCode, int actualValue, Action action, Action<int> onLimitExceeded = null)
		{
			if (this.CheckLimit(featureCode, limitCode, actualValue))
			{
				action?.Invoke();
				return true;
			}
			
			// GetFeatureLimit ignores validity, so an invalid license with a cached limit reports
			// that limit. With no limit found, 0 is reported.
			int effectiveLimit = this.GetFeatureLimit(featureCode, limitCode) ?? 0;
			onLimitExceeded?.Invoke(effectiveLimit);
			return false;
		}
		
		/// <summary>Возвращает кэшированный результат лицензии без ожидания Task.</summary>
		public LicenseResult Check()
		{
			// Never returns null, and unlike CheckAsync it does not wait.
			return this.CachedResult ?? LicenseResult.NotCheckedYet();
		}
		
		/// <summary>Awaitable-вариант <see cref="Check"/>.</summary>
		public Task<LicenseResult> CheckAsync(CancellationToken ct = default)
		{
			return IxveLorLicense.GetResultAsync(productKey, ct);
		}
		
		/// <summary>Принудительно обновляет license-level cache.</summary>
		public Task<LicenseResult> RefreshAsync(CancellationToken ct = default)
		{
			return IxveLorLicense.RefreshAsync(productKey, ct);
		}
		
		/// <summary>Явно запускает session flow для этого продукта.</summary>
		public Task<SessionResult> AcquireSessionAsync(string clientInfo = null, CancellationToken ct = default)
		{
			return IxveLorLicense.StartSessionAsync(productKey, clientInfo, ct);
		}
		
		/// <summary>Явно освобождает текущую session для этого продукта.</summary>
		public Task ReleaseSessionAsync(CancellationToken ct = default)
		{
			return IxveLorLicense.ReleaseSessionAsync(productKey, ct);
		}
		
		/// <summary>Release с явным результатом.</summary>
		public Task<SessionReleaseResult> ReleaseSessionWithResultAsync(CancellationToken ct = default)
		{
			return IxveLorLicense.StartReleaseSessionWithResult(productKey, ct);
		}
		
		public Task<bool> SendSessionHeartbeatAsync(CancellationToken ct = default)
		{
			return IxveLorLicense.SendHeartbeat(productKey, ct);
		}
		
		public Task<UsageResult> IncrementUsageAsync(string featureCode, string limitCode, int count = 1, CancellationToken ct = default)
		{
			// The product key is passed third here, after the feature and limit codes.
			return IxveLorLicense.ReportUsageAsync(featureCode, limitCode, productKey, count, ct);
		}
		
		public Task<int> GetCurrentUsageAsync(string featureCode, string limitCode, CancellationToken ct = default)
		{
			return IxveLorLicense.GetCurrentUsageAsync(featureCode, limitCode, productKey, ct);
		}
	}
}
