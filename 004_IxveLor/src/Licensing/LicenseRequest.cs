/*
 * Carries one licensing request as a JSON-bound object. Each property wraps a private field under
 * a fixed camel-case JSON name, so the wire names come from the attributes and not from the C#
 * names. A new instance gets a fresh RequestId and protocol version 4 from the field initializers,
 * and the caller fills the rest.
 */
using System.Text.Json.Serialization;

namespace Licensing;

internal class LicenseRequest
{
	/// <summary>
	/// This runs on every construction, including when a deserializer builds the object before
	/// setting its properties, so each instance starts with its own Guid text. The format specifier
	/// comes from the string cache. A requestId in the JSON being read replaces the generated
	/// value.
	/// </summary>
	private string requestId = Guid.NewGuid().ToString(App.Strings.StringCache.GetString10());

	/// <summary>
	/// Starts at 4, the same number that LicenseResponse.CreateSuccess and CreateFailure put on
	/// replies. These are separate literals, so changing one leaves the others unchanged.
	/// </summary>
	private int protocolVersion = 4;

	/// <summary>
	/// No converter attribute is placed on RequestType, so its JSON form follows the serializer's
	/// handling of MemberVisibility.
	/// </summary>
	private MemberVisibility requestType;

	private string productKey;

	private string pluginVersion;

	private string featureName;

	private string pluginInstanceId;

	private string hostApplicationName;

	/// <summary>
	/// This is nullable, like ProductId, ActualValue and UsageCount, so an unset value stays null
	/// and can be told apart from 0.
	/// </summary>
	private int? hostProcessId;

	/// <summary>
	/// Stays null until a caller assigns a dictionary. Data hands out that same instance, so later
	/// changes made through it show up in this request.
	/// </summary>
	private Dictionary<string, string> data;

	private Guid? productId;

	private string sessionToken;

	private string limitCode;

	private int? actualValue;

	private string clientInfo;

	private int? usageCount;

	private string machineFingerprint;

	private string componentHashes;

	private string sdkVersion;

	private string navigateTo;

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

	/// <summary>
	/// With no order attributes, the serializer writes members in property order rather than field
	/// order, so RequestType comes out before ProtocolVersion.
	/// </summary>
	[JsonPropertyName("requestType")]
	public MemberVisibility RequestType
	{
		get
		{
			return requestType;
		}
		set
		{
			requestType = value;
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

	[JsonPropertyName("productKey")]
	public string ProductKey
	{
		get
		{
			return productKey;
		}
		set
		{
			productKey = value;
		}
	}

	[JsonPropertyName("pluginVersion")]
	public string PluginVersion
	{
		get
		{
			return pluginVersion;
		}
		set
		{
			pluginVersion = value;
		}
	}

	[JsonPropertyName("featureName")]
	public string FeatureName
	{
		get
		{
			return featureName;
		}
		set
		{
			featureName = value;
		}
	}

	[JsonPropertyName("pluginInstanceId")]
	public string PluginInstanceId
	{
		get
		{
			return pluginInstanceId;
		}
		set
		{
			pluginInstanceId = value;
		}
	}

	[JsonPropertyName("hostApplicationName")]
	public string HostApplicationName
	{
		get
		{
			return hostApplicationName;
		}
		set
		{
			hostApplicationName = value;
		}
	}

	[JsonPropertyName("hostProcessId")]
	public int? HostProcessId
	{
		get
		{
			return hostProcessId;
		}
		set
		{
			hostProcessId = value;
		}
	}

	[JsonPropertyName("data")]
	public Dictionary<string, string> Data
	{
		get
		{
			return data;
		}
		set
		{
			data = value;
		}
	}

	[JsonPropertyName("productId")]
	public Guid? ProductId
	{
		get
		{
			return productId;
		}
		set
		{
			productId = value;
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

	[JsonPropertyName("limitCode")]
	public string LimitCode
	{
		get
		{
			return limitCode;
		}
		set
		{
			limitCode = value;
		}
	}

	[JsonPropertyName("actualValue")]
	public int? ActualValue
	{
		get
		{
			return actualValue;
		}
		set
		{
			actualValue = value;
		}
	}

	[JsonPropertyName("clientInfo")]
	public string ClientInfo
	{
		get
		{
			return clientInfo;
		}
		set
		{
			clientInfo = value;
		}
	}

	[JsonPropertyName("usageCount")]
	public int? UsageCount
	{
		get
		{
			return usageCount;
		}
		set
		{
			usageCount = value;
		}
	}

	[JsonPropertyName("machineFingerprint")]
	public string MachineFingerprint
	{
		get
		{
			return machineFingerprint;
		}
		set
		{
			machineFingerprint = value;
		}
	}

	[JsonPropertyName("componentHashes")]
	public string ComponentHashes
	{
		get
		{
			return componentHashes;
		}
		set
		{
			componentHashes = value;
		}
	}

	[JsonPropertyName("sdkVersion")]
	public string SdkVersion
	{
		get
		{
			return sdkVersion;
		}
		set
		{
			sdkVersion = value;
		}
	}

	/// <summary>
	/// Like the other strings, NavigateTo is null unless it is set, and its content is never
	/// checked.
	/// </summary>
	[JsonPropertyName("navigateTo")]
	public string NavigateTo
	{
		get
		{
			return navigateTo;
		}
		set
		{
			navigateTo = value;
		}
	}
}
