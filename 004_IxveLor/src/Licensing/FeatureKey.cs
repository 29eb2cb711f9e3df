/*
 * Holds one feature entry bound to JSON through System.Text.Json attributes. Nothing checks any
 * value, so a member missing from the JSON stays null.
 */
using System.Text.Json.Serialization;

namespace Licensing;

internal class FeatureKey
{
	private string feature;

	private string kid;

	private string material;

	[JsonPropertyName("feature")]
	public string Feature
	{
		get
		{
			return feature;
		}
		set
		{
			feature = value;
		}
	}

	[JsonPropertyName("kid")]
	public string Kid
	{
		get
		{
			return kid;
		}
		set
		{
			kid = value;
		}
	}

	[JsonPropertyName("material")]
	public string Material
	{
		get
		{
			return material;
		}
		set
		{
			material = value;
		}
	}

	/// <summary>
	/// Builds the text from cached strings placed around Feature and Kid. Material is never
	/// included.
	/// </summary>
	public override string ToString()
	{
		return App.Strings.StringCache.GetString198() + Feature + App.Strings.StringCache.GetString199() + Kid + App.Strings.StringCache.GetString18();
	}
}
