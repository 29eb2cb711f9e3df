/*
 * Holds one licensing reply as a JSON-bound object, with each property wrapping a private field
 * under a fixed camel-case name. Reading JSON fills only the members that are present. Absent
 * bools read as false, plain numbers as 0, and nullable values, strings and collections as null.
 * Status and Completeness are read through FlexibleInt32Converter. The two factories build replies
 * in code, setting Success, the error fields and protocol version 4.
 */
using System.Text.Json.Serialization;

namespace Licensing;

internal class LicenseResponse
{
	/// <summary>
	/// There is no initializer here, unlike in LicenseRequest. A reply read without a requestId, or
	/// made by a factory without one, therefore holds null.
	/// </summary>
	private string requestId;

	private bool success;

	private string errorCode;

	private string errorMessage;

	/// <summary>
	/// A reply that omits protocolVersion reads as 0, which cannot be told apart from an explicit
	/// 0. The factories set it to 4.
	/// </summary>
	private int protocolVersion;

	private bool isValid;

	/// <summary>
	/// Filled through FlexibleInt32Converter. When the JSON has no status member, the converter is
	/// never called and this stays 0.
	/// </summary>
	private int status;

	private Guid? licenseId;

	/// <summary>
	/// Nullable, so a missing timestamp reads as null rather than DateTime.MinValue. The same holds
	/// for signedAt, publishedAt and sessionExpiresAt.
	/// </summary>
	private DateTime? expiresAt;

	private int? daysRemaining;

	/// <summary>
	/// Null rather than empty when the reply has no features member, so check it before
	/// enumerating. FeatureKeys and FeatureLimits behave the same way.
	/// </summary>
	private List<string> features;

	private string message;

	/// <summary>
	/// A reply missing isOfflineMode or isFromStaleCache reads as neither offline nor stale,
	/// because both flags default to false.
	/// </summary>
	private bool isOfflineMode;

	private bool isFromStaleCache;

	/// <summary>
	/// SignedPayload, Signature, SignedAt and KeyVersion are only stored here. This class checks
	/// none of them against the others.
	/// </summary>
	private string signedPayload;

	private string signature;

	private DateTime? signedAt;

	private int keyVersion;

	private bool hasUpdate;

	private string availableVersion;

	private DateTime? publishedAt;

	private string changelog;

	private int completeness;

	private bool hasFeature;

	private string publicKey;

	/// <summary>
	/// Being a long, this takes values beyond the int range. It defaults to 0 when absent.
	/// </summary>
	private long cacheVersion;

	private bool canRefreshLicenses;

	private bool isVersionMismatch;

	private string minRequiredSdkVersion;

	private string planTier;

	private string billingModel;

	private string licenseMode;

	/// <summary>
	/// Counts are kept exactly as read, with no range check, so zero or negative limits pass
	/// through.
	/// </summary>
	private Dictionary<string, int> featureLimits;

	private string sessionToken;

	private Guid? sessionId;

	private DateTime? sessionExpiresAt;

	/// <summary>
	/// A reply without this field gives 0 seconds, so any timer built from it must handle 0.
	/// </summary>
	private int heartbeatIntervalSeconds;

	/// <summary>
	/// LimitValue through UsageRemaining stay null when absent, and none is derived from the
	/// others. For example, a limit of 10 and usage of 3 with no usageRemaining member leave
	/// UsageRemaining null rather than 7.
	/// </summary>
	private int? limitValue;

	private bool? limitCheckPassed;

	private int? currentUsage;

	private int? usageLimit;

	private int? usageRemaining;

	private List<FeatureKey> featureKeys;

	[JsonPropertyName("requestId")]
	public string RequestId
	{
		get
		{
			return requestId;
		}
		set
		{
			requestId = value;
		}
	}

	[JsonPropertyName("success")]
	public bool Success
	{
		get
		{
			return success;
		}
		set
		{
			success = value;
		}
	}

	[JsonPropertyName("errorCode")]
	public string ErrorCode
	{
		get
		{
			return errorCode;
		}
		set
		{
			errorCode = value;
		}
	}

	[JsonPropertyName("errorMessage")]
	public string ErrorMessage
	{
		get
		{
			return errorMessage;
		}
		set
		{
			errorMessage = value;
		}
	}

	[JsonPropertyName("protocolVersion")]
	public int ProtocolVersion
	{
		get
		{
			return protocolVersion;
		}
		set
		{
			protocolVersion = value;
		}
	}

	[JsonPropertyName("isValid")]
	public bool IsValid
	{
		get
		{
			return isValid;
		}
		set
		{
			isValid = value;
		}
	}

	[JsonPropertyName("status")]
	[JsonConverter(typeof(FlexibleInt32Converter))]
	public int Status
	{
		get
		{
			return status;
		}
		set
		{
			status = value;
		}
	}

	[JsonPropertyName("licenseId")]
	public Guid? LicenseId
	{
		get
		{
			return licenseId;
		}
		set
		{
			licenseId = value;
		}
	}

	[JsonPropertyName("expiresAt")]
	public DateTime? ExpiresAt
	{
		get
		{
			return expiresAt;
		}
		set
		{
			expiresAt = value;
		}
	}

	[JsonPropertyName("daysRemaining")]
	public int? DaysRemaining
	{
		get
		{
			return daysRemaining;
		}
		set
		{
			daysRemaining = value;
		}
	}

	[JsonPropertyName("features")]
	public List<string> Features
	{
		get
		{
			return features;
		}
		set
		{
			features = value;
		}
	}

	[JsonPropertyName("message")]
	public string Message
	{
		get
		{
			return message;
		}
		set
		{
			message = value;
		}
	}

	[JsonPropertyName("isOfflineMode")]
	public bool IsOfflineMode
	{
		get
		{
			return isOfflineMode;
		}
		set
		{
			isOfflineMode = value;
		}
	}

	[JsonPropertyName("isFromStaleCache")]
	public bool IsFromStaleCache
	{
		get
		{
			return isFromStaleCache;
		}
		set
		{
			isFromStaleCache = value;
		}
	}

	[JsonPropertyName("signedPayload")]
	public string SignedPayload
	{
		get
		{
			return signedPayload;
		}
		set
		{
			signedPayload = value;
		}
	}

	[JsonPropertyName("signature")]
	public string Signature
	{
		get
		{
			return signature;
		}
		set
		{
			signature = value;
		}
	}

	[JsonPropertyName("signedAt")]
	public DateTime? SignedAt
	{
		get
		{
			return signedAt;
		}
		set
		{
			signedAt = value;
		}
	}

	[JsonPropertyName("keyVersion")]
	public int KeyVersion
	{
		get
		{
			return keyVersion;
		}
		set
		{
			keyVersion = value;
		}
	}

	[JsonPropertyName("hasUpdate")]
	public bool HasUpdate
	{
		get
		{
			return hasUpdate;
		}
		set
		{
			hasUpdate = value;
		}
	}

	[JsonPropertyName("availableVersion")]
	public string AvailableVersion
	{
		get
		{
			return availableVersion;
		}
		set
		{
			availableVersion = value;
		}
	}

	[JsonPropertyName("publishedAt")]
	public DateTime? PublishedAt
	{
		get
		{
			return publishedAt;
		}
		set
		{
			publishedAt = value;
		}
	}

	[JsonPropertyName("changelog")]
	public string Changelog
	{
		get
		{
			return changelog;
		}
		set
		{
			changelog = value;
		}
	}

	/// <summary>
	/// Uses the same converter as Status. If that converter throws on a value, the whole read of
	/// the reply fails, not just this member.
	/// </summary>
	[JsonPropertyName("completeness")]
	[JsonConverter(typeof(FlexibleInt32Converter))]
	public int Completeness
	{
		get
		{
			return completeness;
		}
		set
		{
			completeness = value;
		}
	}

	[JsonPropertyName("hasFeature")]
	public bool HasFeature
	{
		get
		{
			return hasFeature;
		}
		set
		{
			hasFeature = value;
		}
	}

	[JsonPropertyName("publicKey")]
	public string PublicKey
	{
		get
		{
			return publicKey;
		}
		set
		{
			publicKey = value;
		}
	}

	[JsonPropertyName("cacheVersion")]
	public long CacheVersion
	{
		get
		{
			return cacheVersion;
		}
		set
		{
			cacheVersion = value;
		}
	}

	[JsonPropertyName("canRefreshLicenses")]
	public bool CanRefreshLicenses
	{
		get
		{
			return canRefreshLicenses;
		}
		set
		{
			canRefreshLicenses = value;
		}
	}

	[JsonPropertyName("isVersionMismatch")]
	public bool IsVersionMismatch
	{
		get
		{
			return isVersionMismatch;
		}
		set
		{
			isVersionMismatch = value;
		}
	}

	[JsonPropertyName("minRequiredSdkVersion")]
	public string MinRequiredSdkVersion
	{
		get
		{
			return minRequiredSdkVersion;
		}
		set
		{
			minRequiredSdkVersion = value;
		}
	}

	[JsonPropertyName("planTier")]
	public string PlanTier
	{
		get
		{
			return planTier;
		}
		set
		{
			planTier = value;
		}
	}

	[JsonPropertyName("billingModel")]
	public string BillingModel
	{
		get
		{
			return billingModel;
		}
		set
		{
			billingModel = value;
		}
	}

	[JsonPropertyName("licenseMode")]
	public string LicenseMode
	{
		get
		{
			return licenseMode;
		}
		set
		{
			licenseMode = value;
		}
	}

	[JsonPropertyName("featureLimits")]
	public Dictionary<string, int> FeatureLimits
	{
		get
		{
			return featureLimits;
		}
		set
		{
			featureLimits = value;
		}
	}

	[JsonPropertyName("sessionToken")]
	public string SessionToken
	{
		get
		{
			return sessionToken;
		}
		set
		{
			sessionToken = value;
		}
	}

	[JsonPropertyName("sessionId")]
	public Guid? SessionId
	{
		get
		{
			return sessionId;
		}
		set
		{
			sessionId = value;
		}
	}

	[JsonPropertyName("sessionExpiresAt")]
	public DateTime? SessionExpiresAt
	{
		get
		{
			return sessionExpiresAt;
		}
		set
		{
			sessionExpiresAt = value;
		}
	}

	[JsonPropertyName("heartbeatIntervalSeconds")]
	public int HeartbeatIntervalSeconds
	{
		get
		{
			return heartbeatIntervalSeconds;
		}
		set
		{
			heartbeatIntervalSeconds = value;
		}
	}

	[JsonPropertyName("limitValue")]
	public int? LimitValue
	{
		get
		{
			return limitValue;
		}
		set
		{
			limitValue = value;
		}
	}

	[JsonPropertyName("limitCheckPassed")]
	public bool? LimitCheckPassed
	{
		get
		{
			return limitCheckPassed;
		}
		set
		{
			limitCheckPassed = value;
		}
	}

	[JsonPropertyName("currentUsage")]
	public int? CurrentUsage
	{
		get
		{
			return currentUsage;
		}
		set
		{
			currentUsage = value;
		}
	}

	[JsonPropertyName("usageLimit")]
	public int? UsageLimit
	{
		get
		{
			return usageLimit;
		}
		set
		{
			usageLimit = value;
		}
	}

	[JsonPropertyName("usageRemaining")]
	public int? UsageRemaining
	{
		get
		{
			return usageRemaining;
		}
		set
		{
			usageRemaining = value;
		}
	}

	/// <summary>
	/// Each element is read as a FeatureKey by its own JSON names. A null array element stays null
	/// in the list.
	/// </summary>
	[JsonPropertyName("featureKeys")]
	public List<FeatureKey> FeatureKeys
	{
		get
		{
			return featureKeys;
		}
		set
		{
			featureKeys = value;
		}
	}

	/// <summary>
	/// Sets only three members. For example, CreateSuccess("r1") gives RequestId "r1", Success true
	/// and ProtocolVersion 4, while IsValid stays false and Features stays null.
	/// </summary>
	public static LicenseResponse CreateSuccess(string? requestId = null)
	{
		return new LicenseResponse
		{
			RequestId = requestId,
			Success = true,
			ProtocolVersion = 4
		};
	}

	/// <summary>
	/// Built like CreateSuccess but with Success false and both error fields set. For example,
	/// CreateFailure("E1", "bad key") leaves RequestId null and Status 0. Neither string is
	/// checked, so a null or empty code passes through.
	/// </summary>
	public static LicenseResponse CreateFailure(string errorCode, string errorMessage, string? requestId = null)
	{
		return new LicenseResponse
		{
			RequestId = requestId,
			Success = false,
			ErrorCode = errorCode,
			ErrorMessage = errorMessage,
			ProtocolVersion = 4
		};
	}
}
