/*
 * Reads the JSON files kept under the cloud settings sync root into immutable holder objects.
 * These cover a settings header, a product-to-studio link, selectable scope items, a per-folder
 * snapshot of setting entries, and per-file document metadata. Each reader gets its JSON through
 * CloudSettingsStorage.LoadJsonFile and its path helpers, then pulls members by keys from
 * StringCache. Readers return null instead of throwing when the file is absent, unreadable or
 * lacks a required member, and use defaults for optional members. LoadHeader repeats ReadHeader's
 * gates but reports why no header was produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Strings;
using IxveLor.SDK.Settings;
using JsonKind = App.Json.JsonCodec.JsonKind;
using JsonValue = App.Json.JsonCodec.JsonValue;

namespace Licensing;

internal static class CloudSettingsLoader
{
	/// <summary>
	/// Result of LoadHeader. Loaded carries a header. Skipped means the file is absent, the member
	/// read with GetString33 is not 1, or the feature list lacks the required entry. Invalid means
	/// the file exists but yields no JSON value or has no document id.
	/// </summary>
	internal enum LoadOutcome
	{
		Loaded,
		Skipped,
		Invalid
	}

	/// <summary>
	/// Immutable header from the settings file. documentId is always set, while the studio id,
	/// organization id and update time stay null when AsGuid or AsNullableDateTime give no value.
	/// </summary>
	internal sealed class CloudSettingsHeader
	{
		private readonly Guid documentId;

		private readonly Guid? studioId;

		private readonly Guid? organizationId;

		private readonly bool isActive;

		private readonly DateTime? updatedAt;

		internal CloudSettingsHeader(Guid documentId, Guid? studioId, Guid? organizationId, bool isActive, DateTime? updatedAt)
		{
			this.documentId = documentId;
			this.studioId = studioId;
			this.organizationId = organizationId;
			this.isActive = isActive;
			this.updatedAt = updatedAt;
		}

		internal Guid DocumentId()
		{
			return documentId;
		}

		internal Guid? StudioId()
		{
			return studioId;
		}

		internal Guid? OrganizationId()
		{
			return organizationId;
		}

		internal bool IsActive()
		{
			return isActive;
		}

		internal DateTime? UpdatedAt()
		{
			return updatedAt;
		}

		/// <summary>
		/// Applies the same gates as LoadHeader, in the same order, but folds every rejection into
		/// null, so a caller cannot tell a missing file from a malformed one.
		/// </summary>
		internal static CloudSettingsHeader ReadHeader()
		{
			string path = CloudSettingsStorage.GetSettingsFilePath();
			JsonValue root = CloudSettingsStorage.LoadJsonFile(path);
			if (root == null || root.IsNull())
			{
				return null;
			}
			// This is a lifted comparison: when AsNullableInt gives null, null != 1 is true, so
			// only an exact 1 lets reading continue.
			if (root.GetMember(StringCache.GetString33()).AsNullableInt() != 1)
			{
				return null;
			}
			Guid? id = root.GetMember(StringCache.GetString34()).AsGuid();
			if (!id.HasValue)
			{
				return null;
			}
			List<string> features = root.GetMember(StringCache.GetString35()).AsStringList();
			// The feature list must exist and must contain the cached entry. List.Contains
			// compares strings exactly and case-sensitively, so a value differing only in letter
			// case does not count.
			if (features == null || !features.Contains(StringCache.GetString36()))
			{
				return null;
			}
			// isActive is true only when the member keyed by GetString39 equals the cached value
			// under ordinal comparison, so a value differing only in case gives false.
			return new CloudSettingsHeader(id.Value, root.GetMember(StringCache.GetString37()).AsGuid(), root.GetMember(StringCache.GetString38()).AsGuid(), string.Equals(root.GetMember(StringCache.GetString39()).AsString(), StringCache.GetString40(), StringComparison.Ordinal), root.GetMember(StringCache.GetString41()).AsNullableDateTime());
		}
	}

	/// <summary>
	/// Pairs a product id with a studio id, both read from a per-name document under the product's
	/// manifest path.
	/// </summary>
	internal sealed class SettingsLink
	{
		private readonly Guid productId;

		private readonly Guid studioId;

		internal SettingsLink(Guid productId, Guid studioId)
		{
			this.productId = productId;
			this.studioId = studioId;
		}

		internal Guid ProductId()
		{
			return productId;
		}

		internal Guid StudioId()
		{
			return studioId;
		}

		/// <summary>
		/// The document path is the manifest path joined with ComputeNameHash(name), which
		/// upper-cases the name first, so names differing only in case resolve to the same file. If
		/// either id is missing the result is null; a partial link is never built.
		/// </summary>
		internal static SettingsLink ReadLink(Guid product, string name)
		{
			JsonValue root = CloudSettingsStorage.LoadJsonFile(CloudSettingsStorage.GetDocumentPath(product, name));
			if (root == null || root.IsNull())
			{
				return null;
			}
			Guid? linkedProductId = root.GetMember(StringCache.GetProductIdKey()).AsGuid();
			Guid? linkedStudioId = root.GetMember(StringCache.GetString94()).AsGuid();
			if (!linkedProductId.HasValue || !linkedStudioId.HasValue)
			{
				return null;
			}
			return new SettingsLink(linkedProductId.Value, linkedStudioId.Value);
		}
	}

	/// <summary>
	/// One selectable item from a product's data file: an id that is always present, a label that
	/// is never null, and a selection flag.
	/// </summary>
	internal sealed class ScopeItem
	{
		private readonly Guid itemId;

		private readonly string label;

		private readonly bool isSelected;

		internal ScopeItem(Guid itemId, string label, bool isSelected)
		{
			this.itemId = itemId;
			this.label = label;
			this.isSelected = isSelected;
		}

		internal Guid ItemId()
		{
			return itemId;
		}

		internal string Label()
		{
			return label;
		}

		internal bool IsSelected()
		{
			return isSelected;
		}

		/// <summary>
		/// The data file must parse to a JSON array; any other kind gives null, while an empty
		/// array gives an empty list. Elements without a usable id are dropped, a missing label
		/// becomes the empty string, and isSelected is an ordinal match with the cached selected
		/// value. Example: an array of three objects, one without an id member, yields two items.
		/// </summary>
		internal static List<ScopeItem> ReadItems(Guid product)
		{
			JsonValue root = CloudSettingsStorage.LoadJsonFile(CloudSettingsStorage.GetDataFilePath(product));
			if (root == null || root.IsNull() || root.GetKind() != JsonKind.Array || root.Items == null)
			{
				return null;
			}
			List<ScopeItem> items = new List<ScopeItem>();
			foreach (JsonValue item in root.Items)
			{
				Guid? id = item.GetMember(StringCache.GetIdKey()).AsGuid();
				if (id.HasValue)
				{
					items.Add(new ScopeItem(id.Value, item.GetMember(StringCache.GetLabelKey()).AsString() ?? string.Empty, string.Equals(item.GetMember(StringCache.GetSelectionKey()).AsString(), StringCache.GetSelectedValue(), StringComparison.Ordinal)));
				}
			}
			return items;
		}
	}

	/// <summary>
	/// One entry of a snapshot, keyed by the JSON member name that ReadSnapshot also uses as the
	/// dictionary key.
	/// </summary>
	internal sealed class CloudSettingEntry
	{
		private readonly string key;

		private readonly Guid id;

		private readonly long version;

		private readonly string checksum;

		private readonly long size;

		private readonly bool isDeleted;

		private readonly DateTime? modifiedAt;

		private readonly string contentType;

		private readonly CloudSettingsDocumentState syncState;

		private readonly string owner;

		internal string Key => key;

		internal CloudSettingEntry(string key, Guid id, long version, string checksum, long size, bool isDeleted, DateTime? modifiedAt, string contentType, CloudSettingsDocumentState syncState, string owner)
		{
			this.key = key;
			this.id = id;
			this.version = version;
			this.checksum = checksum;
			this.size = size;
			this.isDeleted = isDeleted;
			this.modifiedAt = modifiedAt;
			this.contentType = contentType;
			this.syncState = syncState;
			this.owner = owner;
		}

		internal Guid Id()
		{
			return id;
		}

		internal long Version()
		{
			return version;
		}

		internal string Checksum()
		{
			return checksum;
		}

		internal long Size()
		{
			return size;
		}

		internal bool IsDeleted()
		{
			return isDeleted;
		}

		internal DateTime? ModifiedAt()
		{
			return modifiedAt;
		}

		internal string ContentType()
		{
			return contentType;
		}

		internal CloudSettingsDocumentState SyncState()
		{
			return syncState;
		}

		internal string Owner()
		{
			return owner;
		}
	}

	/// <summary>
	/// A folder's meta file as read: snapshot id, revision, update time and the entries keyed
	/// case-insensitively.
	/// </summary>
	internal sealed class CloudSettingsSnapshot
	{
		private readonly Guid snapshotId;

		private readonly long revision;

		private readonly DateTime? updatedAt;

		private readonly Dictionary<string, CloudSettingEntry> entries;

		internal CloudSettingsSnapshot(Guid snapshotId, long revision, DateTime? updatedAt, Dictionary<string, CloudSettingEntry> entries)
		{
			this.snapshotId = snapshotId;
			this.revision = revision;
			this.updatedAt = updatedAt;
			this.entries = entries;
		}

		internal Guid SnapshotId()
		{
			return snapshotId;
		}

		internal long Revision()
		{
			return revision;
		}

		internal DateTime? UpdatedAt()
		{
			return updatedAt;
		}

		internal Dictionary<string, CloudSettingEntry> Entries()
		{
			return entries;
		}

		/// <summary>
		/// Returns null only when the meta file is missing or unreadable, or its member read with
		/// GetString33 is not exactly 1. A missing or non-object entries node still yields a
		/// snapshot with an empty dictionary. A missing snapshot id becomes Guid.Empty, and a
		/// missing revision becomes the 0 passed to AsLong.
		/// </summary>
		internal static CloudSettingsSnapshot ReadSnapshot(string folder)
		{
			JsonValue root = CloudSettingsStorage.LoadJsonFile(CloudSettingsStorage.GetMetaFilePath(folder));
			if (root == null || root.IsNull())
			{
				return null;
			}
			if (root.GetMember(StringCache.GetString33()).AsNullableInt() != 1)
			{
				return null;
			}
			// Keys compare case-insensitively, so two JSON members differing only in case collapse
			// into one. The later member wins through the indexer assignment, and its spelling
			// becomes the stored Key.
			Dictionary<string, CloudSettingEntry> entries = new Dictionary<string, CloudSettingEntry>(StringComparer.OrdinalIgnoreCase);
			JsonValue entriesNode = root.GetMember(StringCache.GetEntriesKey());
			if (entriesNode.GetKind() == JsonKind.Object && entriesNode.Members != null)
			{
				foreach (KeyValuePair<string, JsonValue> member in entriesNode.Members)
				{
					long version = member.Value.GetMember(StringCache.GetEntryVersionKey()).AsLong(0L);
					string checksum = member.Value.GetMember(StringCache.GetChecksumKey()).AsString();
					Guid? entryId = member.Value.GetMember(StringCache.GetEntryIdKey()).AsGuid();
					// A missing entry id becomes Guid.Empty. Version and size get the 0 passed to
					// AsLong, and the deleted flag gets false. The state string is mapped by
					// ParseSyncState.
					entries[member.Key] = new CloudSettingEntry(member.Key, entryId ?? Guid.Empty, version, checksum, member.Value.GetMember(StringCache.GetSizeKey()).AsLong(0L), member.Value.GetMember(StringCache.GetDeletedKey()).AsBool(false), member.Value.GetMember(StringCache.GetModifiedAtKey()).AsNullableDateTime(), member.Value.GetMember(StringCache.GetContentTypeKey()).AsString(), ParseSyncState(member.Value.GetMember(StringCache.GetString39()).AsString()), member.Value.GetMember(StringCache.GetOwnerKey()).AsString());
				}
			}
			Guid? snapshotId = root.GetMember(StringCache.GetSnapshotIdKey()).AsGuid();
			return new CloudSettingsSnapshot(snapshotId ?? Guid.Empty, root.GetMember(StringCache.GetRevisionKey()).AsLong(0L), root.GetMember(StringCache.GetUpdatedAtKey()).AsNullableDateTime(), entries);
		}

		/// <summary>
		/// Compares the state string ordinally against the cached synced, conflict and rejected
		/// values, in that order. Any other string maps to Unknown.
		/// </summary>
		private static CloudSettingsDocumentState ParseSyncState(string value)
		{
			if (!(value == StringCache.GetSyncedValue()))
			{
				if (value == StringCache.GetConflictValue())
				{
					return CloudSettingsDocumentState.Conflict;
				}
				if (value == StringCache.GetRejectedValue())
				{
					return CloudSettingsDocumentState.Rejected;
				}
				return CloudSettingsDocumentState.Unknown;
			}
			return CloudSettingsDocumentState.Synced;
		}
	}

	/// <summary>
	/// Metadata of one settings document file, read whole from its JSON plus the file name taken
	/// from its path.
	/// </summary>
	internal sealed class CloudSettingsDocumentInfo
	{
		private readonly string filePath;

		private readonly string fileName;

		private readonly string schemaName;

		private readonly CloudSettingsScope scope;

		private readonly Guid? projectId;

		private readonly string name;

		private readonly string title;

		private readonly long? version;

		private readonly string sha256Hex;

		private readonly long size;

		private readonly DateTime createdAt;

		private readonly int formatVersion;

		private readonly string sdkVersion;

		private readonly Guid? parentId;

		private readonly List<CloudSettingsFieldDifference> differences;

		internal string FilePath()
		{
			return filePath;
		}

		internal string FileName()
		{
			return fileName;
		}

		internal string SchemaName()
		{
			return schemaName;
		}

		internal CloudSettingsScope Scope()
		{
			return scope;
		}

		internal Guid? ProjectId()
		{
			return projectId;
		}

		internal string Name()
		{
			return name;
		}

		internal string Title()
		{
			return title;
		}

		internal long? Version()
		{
			return version;
		}

		internal string Sha256Hex => sha256Hex;

		internal long Size()
		{
			return size;
		}

		internal DateTime CreatedAt()
		{
			return createdAt;
		}

		internal int FormatVersion()
		{
			return formatVersion;
		}

		internal string SdkVersion => sdkVersion;

		internal Guid? ParentId()
		{
			return parentId;
		}

		internal List<CloudSettingsFieldDifference> Differences => differences;

		internal CloudSettingsDocumentInfo(string filePath, string fileName, string schemaName, CloudSettingsScope scope, Guid? projectId, string name, string title, long? version, string sha256Hex, long size, DateTime createdAt, int formatVersion, string sdkVersion, List<CloudSettingsFieldDifference> differences, Guid? parentId)
		{
			this.filePath = filePath;
			this.fileName = fileName;
			this.schemaName = schemaName;
			this.scope = scope;
			this.projectId = projectId;
			this.name = name;
			this.title = title;
			this.version = version;
			this.sha256Hex = sha256Hex;
			this.size = size;
			this.createdAt = createdAt;
			this.formatVersion = formatVersion;
			this.sdkVersion = sdkVersion;
			this.parentId = parentId;
			this.differences = differences;
		}

		/// <summary>
		/// Returns null when the file is missing or unreadable, or when title, name or schema name
		/// is absent. Every other member is optional.
		/// </summary>
		internal static CloudSettingsDocumentInfo Read(string path)
		{
			JsonValue root = CloudSettingsStorage.LoadJsonFile(path);
			if (root == null || root.IsNull())
			{
				return null;
			}
			string title = root.GetMember(StringCache.GetTitleKey()).AsString();
			string name = root.GetMember(StringCache.GetNameKey()).AsString();
			string schemaName = root.GetMember(StringCache.GetString86()).AsString();
			if (title == null || name == null || schemaName == null)
			{
				return null;
			}
			// differences stays null when the node is absent or not an array. A present array
			// always gives a list, which is empty when the array is empty or none of its items has
			// a field.
			List<CloudSettingsFieldDifference> differences = null;
			JsonValue differencesNode = root.GetMember(StringCache.GetDifferencesKey());
			if (differencesNode.GetKind() == JsonKind.Array && differencesNode.Items != null)
			{
				differences = new List<CloudSettingsFieldDifference>();
				foreach (JsonValue item in differencesNode.Items)
				{
					string field = item.GetMember(StringCache.GetFieldKey()).AsString();
					if (field != null)
					{
						differences.Add(new CloudSettingsFieldDifference(field, item.GetMember(StringCache.GetFirstValueKey()).AsString(), item.GetMember(StringCache.GetSecondValueKey()).AsString()));
					}
				}
			}
			int? scopeValue = root.GetMember(StringCache.GetScopeKey()).AsNullableInt();
			// Only 1, 2 or 3 are kept; anything else, including a missing member, casts 0 to the
			// scope enum. Example: 7 gives (CloudSettingsScope)0, and 2 gives
			// (CloudSettingsScope)2.
			CloudSettingsScope scope = (CloudSettingsScope)((scopeValue.HasValue && scopeValue >= 1 && scopeValue <= 3) ? scopeValue.Value : 0);
			long? version;
			// When the version member reports IsNull, version stays null rather than 0, so an
			// explicit version of 0 remains distinguishable from no version.
			if (!root.GetMember(StringCache.GetVersionKey()).IsNull())
			{
				version = root.GetMember(StringCache.GetVersionKey()).AsLong(0L);
			}
			else
			{
				version = null;
			}
			// createdAt falls back to DateTime.MinValue when absent, and formatVersion falls back
			// to 0. The project id is the member read with GetIdKey, and FileName comes from path,
			// not from the JSON.
			return new CloudSettingsDocumentInfo(path, Path.GetFileName(path), schemaName, scope, root.GetMember(StringCache.GetIdKey()).AsGuid(), name, title, version, root.GetMember(StringCache.GetChecksumKey()).AsString(), root.GetMember(StringCache.GetSizeKey()).AsLong(0L), root.GetMember(StringCache.GetCreatedAtKey()).AsNullableDateTime() ?? DateTime.MinValue, root.GetMember(StringCache.GetFormatVersionKey()).AsInt(0), root.GetMember(StringCache.GetString92()).AsString(), differences, root.GetMember(StringCache.GetString85()).AsGuid());
		}
	}

	/// <summary>
	/// Reports why no header was loaded. The File.Exists check comes first so a missing file counts
	/// as Skipped. If the file vanishes between that check and the load, LoadJsonFile returns null
	/// and the result is Invalid.
	/// </summary>
	internal static (LoadOutcome Outcome, CloudSettingsHeader Binding) LoadHeader()
	{
		string path = CloudSettingsStorage.GetSettingsFilePath();
		if (!System.IO.File.Exists(path))
		{
			return (Outcome: LoadOutcome.Skipped, Binding: null);
		}
		JsonValue root = CloudSettingsStorage.LoadJsonFile(path);
		if (root == null || root.IsNull())
		{
			return (Outcome: LoadOutcome.Invalid, Binding: null);
		}
		if (root.GetMember(StringCache.GetString33()).AsNullableInt() != 1)
		{
			return (Outcome: LoadOutcome.Skipped, Binding: null);
		}
		Guid? id = root.GetMember(StringCache.GetString34()).AsGuid();
		if (!id.HasValue)
		{
			return (Outcome: LoadOutcome.Invalid, Binding: null);
		}
		List<string> features = root.GetMember(StringCache.GetString35()).AsStringList();
		if (features == null || !features.Contains(StringCache.GetString36()))
		{
			return (Outcome: LoadOutcome.Skipped, Binding: null);
		}
		CloudSettingsHeader item = new CloudSettingsHeader(id.Value, root.GetMember(StringCache.GetString37()).AsGuid(), root.GetMember(StringCache.GetString38()).AsGuid(), string.Equals(root.GetMember(StringCache.GetString39()).AsString(), StringCache.GetString40(), StringComparison.Ordinal), root.GetMember(StringCache.GetString41()).AsNullableDateTime());
		return (Outcome: LoadOutcome.Loaded, Binding: item);
	}

	/// <summary>
	/// Reads raw bytes of a named file in the temp subfolder of spaceDir, with the name lowercased
	/// by GetLowerNamedPath. A null or empty name, a missing file or directory, and denied access
	/// all return null at once. Any other IOException gets one more attempt after a 5 ms sleep.
	/// </summary>
	internal static byte[] ReadFileBytes(string spaceDir, string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return null;
		}
		string path = CloudSettingsStorage.GetLowerNamedPath(spaceDir, name);
		for (int i = 0; i < 2; i++)
		{
			FileStream fileStream = null;
			try
			{
				// Sharing ReadWrite and Delete keeps this read from blocking other processes that
				// write, rename or delete the file meanwhile.
				fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				using MemoryStream memoryStream = new MemoryStream();
				fileStream.CopyTo(memoryStream);
				return memoryStream.ToArray();
			}
			catch (FileNotFoundException)
			{
				// FileNotFoundException and DirectoryNotFoundException derive from IOException, so
				// these handlers must stay ahead of the IOException one. Otherwise a missing file
				// would be retried instead of returning null at once.
				return null;
			}
			catch (DirectoryNotFoundException)
			{
				return null;
			}
			catch (IOException)
			{
				// On the first attempt control passes through the finally block to the sleep and
				// loops again. On the second attempt it gives up with null.
				if (i == 1)
				{
					return null;
				}
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}
			finally
			{
				fileStream?.Dispose();
			}
			System.Threading.Thread.Sleep(5);
		}
		return null;
	}
}
