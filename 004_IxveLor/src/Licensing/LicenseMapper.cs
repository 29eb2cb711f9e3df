/*
 * Translates between licensing objects and JSON text through JsonCodec, taking every member name
 * from StringCache. ToSettingsDocument writes an outgoing LicenseRequest. ParseResult and
 * ParseRecord read a LicenseResponse or LicenseRecord, both using ParseFeatureKeys for the
 * feature-key array. ToCacheDocument and ParseCacheDocument write and read a SignedLicenseCache.
 * Several keys are shared, so one StringCache entry names the same field across requests,
 * responses, records and cache documents. Each parser returns null when the parsed root is null or
 * not a JSON object.
 */
using System;
using System.Collections.Generic;
using App.Json;
using App.Strings;
using IxveLor.SDK.Internal;

namespace Licensing
{
	internal static class LicenseMapper
	{
		/// <summary>
		/// Members are written in a fixed order; the request type enum goes out as its integer
		/// value, and Data as a map of integers.
		/// </summary>
		internal static string ToSettingsDocument(LicenseRequest request)
		{
			return JsonCodec.Build(writer =>
			{
				// Uses the same key ParseResult reads back into LicenseResponse.RequestId.
				writer.AddString(StringCache.GetString200(), request.RequestId);
				writer.AddInt(StringCache.GetString685(), (int)request.RequestType);
				writer.AddInt(StringCache.GetString204(), request.ProtocolVersion);
				writer.AddString(StringCache.GetString86(), request.ProductKey);
				writer.AddString(StringCache.GetString686(), request.PluginVersion);
				writer.AddString(StringCache.GetString687(), request.FeatureName);
				writer.AddString(StringCache.GetString688(), request.PluginInstanceId);
				writer.AddString(StringCache.GetString689(), request.HostApplicationName);
				writer.AddInt(StringCache.GetString655(), request.HostProcessId);
				writer.AddIntMap(StringCache.GetString690(), request.Data);
				writer.AddGuid(StringCache.GetString657(), request.ProductId);
				// Shares its key with ParseResult's SessionToken, just as the machine fingerprint
				// below shares its key with ParseRecord.
				writer.AddString(StringCache.GetString232(), request.SessionToken);
				writer.AddString(StringCache.GetString691(), request.LimitCode);
				writer.AddLong(StringCache.GetString692(), request.ActualValue);
				writer.AddString(StringCache.GetString693(), request.ClientInfo);
				writer.AddInt(StringCache.GetString694(), request.UsageCount);
				writer.AddString(StringCache.GetString245(), request.MachineFingerprint);
				writer.AddStrings(StringCache.GetString695(), request.ComponentHashes);
				writer.AddString(StringCache.GetString92(), request.SdkVersion);
				writer.AddString(StringCache.GetString696(), request.NavigateTo);
			});
		}

		internal static LicenseResponse ParseResult(string json)
		{
			JsonCodec.JsonValue root = JsonCodec.Parse(json);
			// Anything whose root is not an object is rejected, so callers must handle a null
			// response.
			if (root == null || root.GetKind() != JsonCodec.JsonKind.Object)
			{
				return null;
			}
			// Each member is read by its key. Boolean and integer readers pass false, 0 or 0L as
			// the fallback, and nullable readers are used where a missing value must stay distinct
			// from zero.
			LicenseResponse response = new LicenseResponse
			{
				RequestId = root.GetMember(StringCache.GetString200()).AsString(),
				Success = root.GetMember(StringCache.GetString201()).AsBool(false),
				ErrorCode = root.GetMember(StringCache.GetString202()).AsString(),
				ErrorMessage = root.GetMember(StringCache.GetString203()).AsString(),
				ProtocolVersion = root.GetMember(StringCache.GetString204()).AsInt(0),
				IsValid = root.GetMember(StringCache.GetString205()).AsBool(false),
				Status = root.GetMember(StringCache.GetString206()).AsInt(0),
				LicenseId = root.GetMember(StringCache.GetString207()).AsGuid(),
				ExpiresAt = root.GetMember(StringCache.GetString208()).AsNullableDateTime(),
				DaysRemaining = root.GetMember(StringCache.GetString209()).AsNullableInt(),
				Features = root.GetMember(StringCache.GetString35()).AsStringList(),
				Message = root.GetMember(StringCache.GetString210()).AsString(),
				IsOfflineMode = root.GetMember(StringCache.GetString211()).AsBool(false),
				IsFromStaleCache = root.GetMember(StringCache.GetString212()).AsBool(false),
				SignedPayload = root.GetMember(StringCache.GetString213()).AsString(),
				Signature = root.GetMember(StringCache.GetString214()).AsString(),
				SignedAt = root.GetMember(StringCache.GetString215()).AsNullableDateTime(),
				KeyVersion = root.GetMember(StringCache.GetString216()).AsInt(0),
				HasUpdate = root.GetMember(StringCache.GetString217()).AsBool(false),
				AvailableVersion = root.GetMember(StringCache.GetString218()).AsString(),
				PublishedAt = root.GetMember(StringCache.GetString219()).AsNullableDateTime(),
				Changelog = root.GetMember(StringCache.GetString220()).AsString(),
				Completeness = root.GetMember(StringCache.GetString221()).AsInt(0),
				HasFeature = root.GetMember(StringCache.GetString222()).AsBool(false),
				PublicKey = root.GetMember(StringCache.GetString223()).AsString(),
				CacheVersion = root.GetMember(StringCache.GetString224()).AsLong(0L),
				CanRefreshLicenses = root.GetMember(StringCache.GetString225()).AsBool(false),
				IsVersionMismatch = root.GetMember(StringCache.GetString226()).AsBool(false),
				MinRequiredSdkVersion = root.GetMember(StringCache.GetString227()).AsString(),
				PlanTier = root.GetMember(StringCache.GetString228()).AsString(),
				BillingModel = root.GetMember(StringCache.GetString229()).AsString(),
				LicenseMode = root.GetMember(StringCache.GetString230()).AsString(),
				FeatureLimits = root.GetMember(StringCache.GetString231()).AsIntDictionary(),
				SessionToken = root.GetMember(StringCache.GetString232()).AsString(),
				SessionId = root.GetMember(StringCache.GetString233()).AsGuid(),
				SessionExpiresAt = root.GetMember(StringCache.GetString234()).AsNullableDateTime(),
				HeartbeatIntervalSeconds = root.GetMember(StringCache.GetString235()).AsInt(0),
				LimitValue = root.GetMember(StringCache.GetString236()).AsNullableInt()
			};
			// Kept three-state: a member reported null leaves LimitCheckPassed null, and any other
			// value is read as a boolean with false as the fallback.
			response.LimitCheckPassed = root.GetMember(StringCache.GetString237()).IsNull()
				? null
				: root.GetMember(StringCache.GetString237()).AsBool(false);
			response.CurrentUsage = root.GetMember(StringCache.GetString238()).AsNullableInt();
			response.UsageLimit = root.GetMember(StringCache.GetString239()).AsNullableInt();
			response.UsageRemaining = root.GetMember(StringCache.GetString240()).AsNullableInt();
			// Feature keys stay null, not empty, when the member is not an array.
			response.FeatureKeys = ParseFeatureKeys(root.GetMember(StringCache.GetString241()));
			return response;
		}

		private static List<FeatureKey> ParseFeatureKeys(JsonCodec.JsonValue node)
		{
			// A non-array node or null Items yields null, which ParseResult and ParseRecord store
			// as is.
			if (node.GetKind() != JsonCodec.JsonKind.Array || node.Items == null)
			{
				return null;
			}
			List<FeatureKey> keys = new List<FeatureKey>(node.Items.Count);
			// Items that are not objects are skipped silently, so the list can be shorter than the
			// array. For example, three entries that include one string give two keys.
			foreach (JsonCodec.JsonValue item in node.Items)
			{
				if (item.GetKind() == JsonCodec.JsonKind.Object)
				{
					keys.Add(new FeatureKey
					{
						Feature = item.GetMember(StringCache.GetString242()).AsString(),
						Kid = item.GetMember(StringCache.GetString243()).AsString(),
						Material = item.GetMember(StringCache.GetString244()).AsString()
					});
				}
			}
			return keys;
		}

		internal static LicenseRecord ParseRecord(string json)
		{
			JsonCodec.JsonValue root = JsonCodec.Parse(json);
			if (root == null || root.GetKind() != JsonCodec.JsonKind.Object)
			{
				return null;
			}
			// Read first so the null-conditional conversion below keeps a missing list null
			// instead of throwing.
			List<string> features = root.GetMember(StringCache.GetString35()).AsStringList();
			// IssuedAt falls back to default(DateTime), that is DateTime.MinValue, while
			// CacheValidUntil and LastSyncedAt stay nullable; Features and Modules become arrays.
			return new LicenseRecord
			{
				IsValid = root.GetMember(StringCache.GetString205()).AsBool(false),
				Status = root.GetMember(StringCache.GetString206()).AsInt(0),
				LicenseId = root.GetMember(StringCache.GetString207()).AsGuid(),
				ExpiresAt = root.GetMember(StringCache.GetString208()).AsNullableDateTime(),
				DaysRemaining = root.GetMember(StringCache.GetString209()).AsNullableInt(),
				Features = features?.ToArray(),
				Message = root.GetMember(StringCache.GetString210()).AsString(),
				ErrorCode = root.GetMember(StringCache.GetString202()).AsString(),
				ProductKey = root.GetMember(StringCache.GetString86()).AsString(),
				MachineFingerprint = root.GetMember(StringCache.GetString245()).AsString(),
				LicensedTo = root.GetMember(StringCache.GetString246()).AsString(),
				IssuedAt = root.GetMember(StringCache.GetString247()).AsDateTime(default(DateTime)),
				CacheValidUntil = root.GetMember(StringCache.GetString248()).AsNullableDateTime(),
				PlanTier = root.GetMember(StringCache.GetString228()).AsString(),
				BillingModel = root.GetMember(StringCache.GetString229()).AsString(),
				LicenseMode = root.GetMember(StringCache.GetString230()).AsString(),
				FeatureLimits = root.GetMember(StringCache.GetString231()).AsIntDictionary(),
				LastSyncedAt = root.GetMember(StringCache.GetString249()).AsNullableDateTime(),
				Edition = root.GetMember(StringCache.GetString250()).AsString(),
				Modules = root.GetMember(StringCache.GetString251()).AsStringList()?.ToArray(),
				FeatureKeys = ParseFeatureKeys(root.GetMember(StringCache.GetString241()))
			};
		}

		/// <summary>
		/// Writes ten members, each under the key ParseCacheDocument reads. A key change here must
		/// be made there as well, or stored documents stop reading back.
		/// </summary>
		internal static string ToCacheDocument(SignedLicenseCache cache)
		{
			return JsonCodec.Build(writer =>
			{
				writer.AddString(StringCache.GetString252(), cache.Payload);
				writer.AddString(StringCache.GetString214(), cache.Signature);
				writer.AddDateTime(StringCache.GetString215(), cache.SignedAt);
				writer.AddInt(StringCache.GetString216(), cache.KeyVersion);
				writer.AddString(StringCache.GetString86(), cache.ProductKey);
				writer.AddDateTime(StringCache.GetString248(), cache.CacheValidUntil);
				writer.AddString(StringCache.GetString253(), cache.CertificateThumbprint);
				writer.AddGuid(StringCache.GetString254(), cache.ClockHighWaterUtc);
				writer.AddGuid(StringCache.GetString255(), cache.ClockLastSeenUtc);
				writer.AddLong(StringCache.GetString256(), cache.ClockBackwardTicks);
			});
		}

		/// <summary>
		/// Payload, Signature and ProductKey fall back to empty strings, so readers can take their
		/// lengths without null checks; CertificateThumbprint can stay null.
		/// </summary>
		internal static SignedLicenseCache ParseCacheDocument(string json)
		{
			JsonCodec.JsonValue root = JsonCodec.Parse(json);
			if (root == null || root.GetKind() != JsonCodec.JsonKind.Object)
			{
				return null;
			}
			// A missing CacheValidUntil becomes DateTime.MinValue, which LicenseFileCache.Validate
			// and IsValid2 treat as expired because it is earlier than DateTime.UtcNow.
			return new SignedLicenseCache
			{
				Payload = (root.GetMember(StringCache.GetString252()).AsString() ?? string.Empty),
				Signature = (root.GetMember(StringCache.GetString214()).AsString() ?? string.Empty),
				SignedAt = root.GetMember(StringCache.GetString215()).AsDateTime(default(DateTime)),
				KeyVersion = root.GetMember(StringCache.GetString216()).AsInt(0),
				ProductKey = (root.GetMember(StringCache.GetString86()).AsString() ?? string.Empty),
				CacheValidUntil = root.GetMember(StringCache.GetString248()).AsDateTime(default(DateTime)),
				CertificateThumbprint = root.GetMember(StringCache.GetString253()).AsString(),
				ClockHighWaterUtc = root.GetMember(StringCache.GetString254()).AsNullableDateTime(),
				ClockLastSeenUtc = root.GetMember(StringCache.GetString255()).AsNullableDateTime(),
				ClockBackwardTicks = root.GetMember(StringCache.GetString256()).AsLong(0L)
			};
		}
	}
}
