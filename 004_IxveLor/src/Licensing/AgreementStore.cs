using App.Json;
using App.Strings;
using IxveLor.SDK;
using IxveLor.SDK.Legal;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Licensing
{
    /// <summary>Resolves and persists legal agreement acceptance records.</summary>
    /// <remarks>
    /// The folder location comes from <see cref="DataPaths.ResolveDataDirectory" />; records are
    /// written atomically so a reader never sees part of one.
    /// </remarks>
    internal static class AgreementStore
    {
        /// <summary>The schema version of a record.</summary>
        internal const int SchemaVersion = 1;

        /// <summary>The decision of an acceptance record.</summary>
        internal const string AcceptedStatus = "Accepted";

        /// <summary>The decision of a telemetry-consent grant record.</summary>
        internal const string TelemetryGrantedStatus = "TelemetryGranted";

        /// <summary>The decision of a telemetry-consent revocation record.</summary>
        internal const string TelemetryRevokedStatus = "TelemetryRevoked";

        /// <summary>The name of the legal folder.</summary>
        private const string LegalFolderName = "legal";

        /// <summary>The name of the outbox folder.</summary>
        private const string OutboxFolderName = "outbox";

        /// <summary>The name of the agreements manifest.</summary>
        private const string ManifestFileName = "agreements.json";

        /// <summary>The name of the resolve step.</summary>
        private const string ResolveName = "resolve";

        /// <summary>Source of the record sequence component; advanced under <see cref="sequenceLock" />.</summary>
        private static int recordSequence;

        /// <summary>Serialises the draw of the record sequence components.</summary>
        private static readonly object sequenceLock = new object();

        /// <summary>Disambiguates records written by different instances at the same sequence value.</summary>
        private static string instanceToken = Guid.NewGuid().ToString(StringCache.GetString10());

        /// <summary>The installation and product pairs already queued by this process.</summary>
        private static readonly HashSet<string> recordedKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Guards <see cref="recordedKeys" />.</summary>
        private static readonly object recordedKeysLock = new object();

        /// <summary>Gets the folder under which the records live.</summary>
        internal static string GetLegalRoot()
        {
            // The folder is resolved on every call, so a change in the data directory takes effect
            // without restarting the process.
            return Path.Combine(DataPaths.ResolveDataDirectory(), StringCache.GetString80());
        }

        /// <summary>Gets the outbox folder that records are written to.</summary>
        internal static string GetOutboxFolder()
        {
            return Path.Combine(GetLegalRoot(), StringCache.GetString53());
        }

        /// <summary>Gets the agreements file of one installation.</summary>
        /// <param name="installationId">The installation identifier.</param>
        internal static string GetAgreementFilePath(Guid installationId)
        {
            return Path.Combine(GetLegalRoot(), StringCache.GetString14() + installationId.ToString(StringCache.GetString10()), StringCache.GetString81());
        }

        /// <summary>Gets the folder holding the per-product files.</summary>
        internal static string GetAgreementsFolder()
        {
            return Path.Combine(GetLegalRoot(), StringCache.GetString82());
        }

        /// <summary>Gets the path of one product's file.</summary>
        internal static string GetProductFilePath(string productName)
        {
            return Path.Combine(GetAgreementsFolder(), CloudSettingsStorage.ComputeNameHash(productName));
        }

        /// <summary>Writes a product's file, once per installation and product per process.</summary>
        /// <remarks>An existing file is left as it is.</remarks>
        internal static void QueueTelemetryConsent(Guid installationId, string productName)
        {
            // A null or empty name neither writes a file nor reserves a key, so a later call with
            // a real name still proceeds.
            if (string.IsNullOrEmpty(productName))
            {
                return;
            }

            string key = installationId.ToString(StringCache.GetString10()) + StringCache.GetString16() + productName;
            // The key is reserved before the file check and the write, so a failed write is not
            // retried in this process until ClearRecordedKeys is called.
            lock (recordedKeysLock)
            {
                if (!recordedKeys.Add(key))
                {
                    return;
                }
            }

            try
            {
                string path = GetProductFilePath(productName);
                // An existing file stops the write, so the first write of a product's file keeps
                // its original timestamp.
                if (File.Exists(path))
                {
                    return;
                }

                string json = JsonCodec.Build(delegate (JsonCodec.JsonObjectWriter writer)
                {
                    writer.AddInt(StringCache.GetString33(), 1);
                    writer.AddString(StringCache.GetString86(), productName);
                    writer.AddDateTime(StringCache.GetString673(), DateTime.UtcNow);
                });
                WriteFileAtomically(path, json);
            }
            catch (Exception ex)
            {
                // Failures are only logged; callers such as ResolveTelemetryConsent go on to
                // resolve consent regardless.
                IxveLorLicense.WriteDiagnostic(StringCache.GetString83() + ex.GetType().Name + StringCache.GetString12() + ex.Message);
            }
        }

        /// <summary>
        /// Queues the product's file for the current installation when the product has no settings link yet.
        /// </summary>
        internal static void EnsureTelemetryConsent(string productName)
        {
            try
            {
                if (string.IsNullOrEmpty(productName))
                {
                    return;
                }

                Guid? installationId = InstallationIdProvider.GetInstallationId();
                if (!installationId.HasValue)
                {
                    return;
                }

                lock (recordedKeysLock)
                {
                    // The key is read here without reserving it; QueueTelemetryConsent reserves it
                    // itself, so two racing callers still write only once.
                    if (recordedKeys.Contains(installationId.Value.ToString(StringCache.GetString10()) + StringCache.GetString16() + productName))
                    {
                        return;
                    }
                }

                // The settings link is read only when the key is not yet held, which avoids a
                // lookup on every repeat call.
                if (CloudSettingsLoader.SettingsLink.ReadLink(installationId.Value, productName) == null)
                {
                    QueueTelemetryConsent(installationId.Value, productName);
                }
            }
            catch (Exception ex)
            {
                IxveLorLicense.WriteDiagnostic(StringCache.GetString84() + ex.GetType().Name + StringCache.GetString12() + ex.Message);
            }
        }

        /// <summary>Clears the per-process memory of queued products.</summary>
        /// <remarks>
        /// Allows the next <see cref="QueueTelemetryConsent(Guid, string)" /> call for each product to write again.
        /// </remarks>
        internal static void ClearRecordedKeys()
        {
            lock (recordedKeysLock)
            {
                recordedKeys.Clear();
            }
        }

        /// <summary>Reports whether a product name is filesystem-safe.</summary>
        /// <remarks>The name starts with a lowercase letter and is at most 64 characters long.</remarks>
        internal static bool IsValidProductName(string productName)
        {
            if (string.IsNullOrEmpty(productName) || productName.Length > 64)
            {
                return false;
            }

            // The first character must be a lowercase ASCII letter, so a leading digit or
            // uppercase letter fails even though both pass IsAsciiLetterOrDigit.
            if (!IsAsciiLetterOrDigit(productName[0]) || !char.IsLower(productName[0]))
            {
                return false;
            }

            foreach (char c in productName)
            {
                // Later characters may be uppercase, digits, '.', '_' or '-'; anything else,
                // including a space or a path separator, fails.
                if (!IsAsciiLetterOrDigit(c) && c != '.' && c != '_' && c != '-')
                {
                    return false;
                }
            }

            return true;
        }

        /// <returns><c>true</c> if the character is an ASCII letter or digit.</returns>
        private static bool IsAsciiLetterOrDigit(char value)
        {
            // Digits and lowercase letters return true at once; everything else reaches the
            // uppercase range check.
            if ((value < '0' || value > '9') && (value < 'a' || value > 'z'))
            {
                if (value >= 'A')
                {
                    return value <= 'Z';
                }

                return false;
            }

            return true;
        }

        /// <returns><c>true</c> if the value is 64 lower-case hexadecimal characters.</returns>
        internal static bool IsValidHexDigest(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 64)
            {
                return false;
            }

            foreach (char c in value)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Writes a record of one legal decision to the outbox.</summary>
        /// <returns><c>true</c> if the record was written.</returns>
        internal static bool TryRecordAgreement(string productKey, string kind, string name, string scope, string jurisdiction)
        {
            Guid? deviceId = InstallationIdProvider.GetInstallationId();
            int sequence;
            string fileName;
            lock (sequenceLock)
            {
                // The increment and the file-name build share one lock, so two threads never get
                // the same sequence number.
                sequence = (recordSequence = recordSequence + 1);
                fileName = BuildRecordFileName(instanceToken, sequence);
            }

            string json = JsonCodec.Build(delegate (JsonCodec.JsonObjectWriter writer)
            {
                writer.AddInt(StringCache.GetString33(), 1);
                writer.AddGuid(StringCache.GetString85(), Guid.NewGuid());
                // A missing installation id is passed on as null, which leaves the record unbound
                // to any installation when it is read back.
                writer.AddGuid(StringCache.GetString34(), deviceId);
                writer.AddString(StringCache.GetString86(), productKey);
                writer.AddString(StringCache.GetString88(), name);
                writer.AddString(StringCache.GetString89(), scope);
                writer.AddString(StringCache.GetString90(), jurisdiction);
                writer.AddString(StringCache.GetString87(), kind);
                writer.AddDateTime(StringCache.GetString91(), DateTime.UtcNow);
                writer.AddString(StringCache.GetString92(), SettingsSnapshotWriter.GetVersion());
            });

            bool written;
            try
            {
                // Any failure, including an outbox that cannot be created, becomes false instead
                // of an exception.
                WriteFileAtomically(Path.Combine(GetOutboxFolder(), fileName), json);
                written = true;
            }
            catch (Exception)
            {
                written = false;
            }

            return written;
        }

        /// <summary>Builds one record's file name from its sequence components.</summary>
        private static string BuildRecordFileName(string token, int sequence)
        {
            string timestamp = DateTime.UtcNow.ToString(StringCache.GetString59(), CultureInfo.InvariantCulture);
            string processId = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            // The name is ordered timestamp, process id, instance token, then sequence, so names
            // from one process and instance sort by time first.
            return timestamp + StringCache.GetString21() + processId + StringCache.GetString21() + token + StringCache.GetString21() + sequence.ToString(CultureInfo.InvariantCulture) + StringCache.GetString23();
        }

        /// <summary>Reads every record in the outbox.</summary>
        internal static List<AcceptanceRecord> ReadAllAgreements()
        {
            List<AcceptanceRecord> records = new List<AcceptanceRecord>();
            foreach (string file in ListOutboxFiles(GetOutboxFolder()))
            {
                AcceptanceRecord record = ReadRecord(file);
                if (record != null)
                {
                    records.Add(record);
                }
            }

            // Records are sorted by file name, which is also what "latest" means in FindAgreement
            // and GetConsentState.
            records.Sort(delegate (AcceptanceRecord left, AcceptanceRecord right)
            {
                // The sequence is not zero-padded, so within one timestamp value "10" sorts before
                // "9".
                return string.CompareOrdinal(left.GetReason(), right.GetReason());
            });
            return records;
        }

        /// <summary>Reports whether a product has at least one record.</summary>
        internal static bool HasAgreementFor(string productKey)
        {
            foreach (AcceptanceRecord record in ReadAllAgreements())
            {
                if (string.Equals(record.GetAgreementCode(), productKey, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Reads one record file.</summary>
        /// <remarks>A file that cannot be read, or lacks a required member, yields <c>null</c>.</remarks>
        private static AcceptanceRecord ReadRecord(string path)
        {
            JsonCodec.JsonValue document = ReadJsonDocument(path);
            if (document == null || document.IsNull())
            {
                return null;
            }

            Guid? folderId = document.GetMember(StringCache.GetString85()).AsGuid();
            string code = document.GetMember(StringCache.GetString86()).AsString();
            string decision = document.GetMember(StringCache.GetString87()).AsString();
            // A record needs its id, its product code and its decision; a record missing any of
            // them is skipped.
            if (!folderId.HasValue || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(decision))
            {
                return null;
            }

            AcceptanceRecord record = new AcceptanceRecord();
            record.SetFolderId(folderId.Value);
            record.SetLinkedFolderId(document.GetMember(StringCache.GetString34()).AsGuid());
            record.SetAgreementCode(code);
            record.SetTextHash(document.GetMember(StringCache.GetString88()).AsString() ?? string.Empty);
            record.Title = document.GetMember(StringCache.GetString89()).AsString();
            record.Locale = document.GetMember(StringCache.GetString90()).AsString();
            record.SetNotes(decision);
            DateTime? acceptedAt = document.GetMember(StringCache.GetString91()).AsNullableDateTime();
            // A missing timestamp becomes the read time, so an undated record counts as the newest
            // when compared by time.
            record.SetAcceptedUtc((!acceptedAt.HasValue) ? DateTime.UtcNow : acceptedAt.GetValueOrDefault());
            record.Signature = document.GetMember(StringCache.GetString92()).AsString();
            record.SetReason(Path.GetFileName(path));
            return record;
        }

        /// <summary>Finds the last acceptance record of a product matching a hash and title.</summary>
        /// <returns>The record, or <c>null</c> if there is none.</returns>
        internal static AcceptanceRecord FindAgreement(string productKey, string textHash, string title)
        {
            AcceptanceRecord result = null;
            foreach (AcceptanceRecord record in ReadAllAgreements())
            {
                // Later records overwrite earlier ones, so the last match in file-name order is
                // the one returned.
                if (string.Equals(record.GetAgreementCode(), productKey, StringComparison.Ordinal) && string.Equals(record.GetNotes(), StringCache.GetString67(), StringComparison.Ordinal) && string.Equals(record.GetTextHash(), textHash, StringComparison.Ordinal) && string.Equals(record.Title, title, StringComparison.Ordinal))
                {
                    result = record;
                }
            }

            return result;
        }

        /// <summary>Finds what the outbox holds about one product's consent.</summary>
        /// <remarks>
        /// The latest acceptance record, the latest grant or revocation if there is one, and whether there
        /// is any record at all for the product.
        /// </remarks>
        internal static ConsentState GetConsentState(string productKey)
        {
            ConsentState state = new ConsentState();
            AcceptanceRecord latestConsent = null;
            foreach (AcceptanceRecord record in ReadAllAgreements())
            {
                if (!string.Equals(record.GetAgreementCode(), productKey, StringComparison.Ordinal))
                {
                    continue;
                }

                state.HasRecords = true;
                if (string.Equals(record.GetNotes(), StringCache.GetString67(), StringComparison.Ordinal))
                {
                    state.Record = record;
                }
                else if (string.Equals(record.GetNotes(), StringCache.GetString69(), StringComparison.Ordinal) || string.Equals(record.GetNotes(), StringCache.GetString72(), StringComparison.Ordinal))
                {
                    // Only the last grant or revocation in file-name order decides Consent; an
                    // acceptance record never changes it.
                    latestConsent = record;
                }
            }

            if (latestConsent != null)
            {
                state.Consent = (string.Equals(latestConsent.GetNotes(), StringCache.GetString69(), StringComparison.Ordinal) ? TelemetryConsent.Granted : TelemetryConsent.Revoked);
            }

            return state;
        }

        /// <summary>Reads the agreements file of one installation.</summary>
        /// <returns><c>null</c> if the file cannot be read.</returns>
        internal static AcceptanceSet GetAcceptanceSet(Guid installationId)
        {
            JsonCodec.JsonValue document = ReadJsonDocument(GetAgreementFilePath(installationId));
            if (document == null || document.IsNull())
            {
                return null;
            }

            AcceptanceSet set = new AcceptanceSet();
            List<JsonCodec.JsonValue> catalogs = document.GetMember(StringCache.GetString93()).Items;
            if (catalogs == null)
            {
                // A file with no catalog list yields an empty set, not null, which tells "read but
                // empty" apart from "unreadable".
                return set;
            }

            foreach (JsonCodec.JsonValue catalogNode in catalogs)
            {
                Guid? catalogId = catalogNode.GetMember(StringCache.GetString94()).AsGuid();
                if (!catalogId.HasValue)
                {
                    continue;
                }

                AgreementCatalog catalog = new AgreementCatalog();
                catalog.SetCatalogId(catalogId.Value);
                catalog.SetName(catalogNode.GetMember(StringCache.GetString95()).AsString() ?? string.Empty);
                foreach (JsonCodec.JsonValue entryNode in catalogNode.GetMember(StringCache.GetString96()).Items ?? new List<JsonCodec.JsonValue>())
                {
                    AgreementEntry entry = new AgreementEntry();
                    entry.SetCode(entryNode.GetMember(StringCache.GetString88()).AsString() ?? string.Empty);
                    entry.Name = entryNode.GetMember(StringCache.GetString90()).AsString();
                    foreach (JsonCodec.JsonValue versionNode in entryNode.GetMember(StringCache.GetString97()).Items ?? new List<JsonCodec.JsonValue>())
                    {
                        string hash = versionNode.GetMember(StringCache.GetString89()).AsString();
                        if (!string.IsNullOrEmpty(hash))
                        {
                            List<AgreementVersion> versions = entry.GetVersions();
                            AgreementVersion version = new AgreementVersion();
                            version.SetHash(hash);
                            version.SetAcceptedUtc(versionNode.GetMember(StringCache.GetString98()).AsNullableDateTime());
                            versions.Add(version);
                        }
                    }

                    catalog.GetEntries().Add(entry);
                }

                JsonCodec.JsonValue outcome = catalogNode.GetMember(StringCache.GetString20());
                // A catalog with no stored decision gets a default value, which ParseConsent maps
                // to NotAsked.
                catalog.SetCulture(outcome.GetMember(StringCache.GetString39()).AsString() ?? StringCache.GetString79());
                catalog.SetUpdatedUtc(outcome.GetMember(StringCache.GetString91()).AsNullableDateTime());
                set.Items.Add(catalog);
            }

            return set;
        }

        /// <summary>Finds the current telemetry-consent decision on a product.</summary>
        /// <param name="productKey">The product key.</param>
        /// <param name="installationId">The installation identifier, or <c>null</c>.</param>
        /// <returns>
        /// The latest grant or revocation that applies, otherwise the decision stored in the installation's
        /// agreements file; <see cref="TelemetryConsent.NotAsked" /> where neither has one.
        /// </returns>
        internal static TelemetryConsent ResolveTelemetryConsent(string productKey, Guid? installationId)
        {
            // With no installation there is no studio id, so only records whose code equals the
            // product key can match.
            Guid? studioId = ((!installationId.HasValue) ? ((Guid?)null) : CloudSettingsLoader.SettingsLink.ReadLink(installationId.Value, productKey)?.StudioId());
            if (installationId.HasValue && !studioId.HasValue)
            {
                // A product without a settings link gets its file queued as a side effect of
                // resolving consent.
                QueueTelemetryConsent(installationId.Value, productKey);
            }

            AcceptanceRecord latest = null;
            foreach (AcceptanceRecord record in ReadAllAgreements())
            {
                if (!string.Equals(record.GetNotes(), StringCache.GetString69(), StringComparison.Ordinal) && !string.Equals(record.GetNotes(), StringCache.GetString72(), StringComparison.Ordinal))
                {
                    continue;
                }

                Guid? linkedId = record.GetLinkedFolderId();
                // Records bound to a different installation are ignored; unbound records apply to
                // every installation.
                if (linkedId.HasValue && linkedId != installationId)
                {
                    continue;
                }

                // A record for a different product still counts when its settings link points to
                // the same studio, so consent is shared across that studio's products.
                if (string.Equals(record.GetAgreementCode(), productKey, StringComparison.Ordinal) || (studioId.HasValue && !string.IsNullOrEmpty(record.GetAgreementCode()) && CloudSettingsLoader.SettingsLink.ReadLink(installationId.Value, record.GetAgreementCode())?.StudioId() == studioId))
                {
                    // Here "latest" means the newest accepted time, not the file order used
                    // elsewhere; with equal times the earlier file wins.
                    if (latest == null || record.GetAcceptedUtc() > latest.GetAcceptedUtc())
                    {
                        latest = record;
                    }
                }
            }

            if (latest != null)
            {
                if (!string.Equals(latest.GetNotes(), StringCache.GetString69(), StringComparison.Ordinal))
                {
                    return TelemetryConsent.Revoked;
                }

                return TelemetryConsent.Granted;
            }

            if (!installationId.HasValue || !studioId.HasValue)
            {
                return TelemetryConsent.NotAsked;
            }

            AgreementCatalog catalog = GetAcceptanceSet(installationId.Value)?.Find(studioId.Value);
            // Only a recognised decision is returned; an unrecognised value falls through to
            // NotAsked.
            if (ParseConsent(catalog?.GetCulture()) != TelemetryConsent.Unknown)
            {
                return ParseConsent(catalog?.GetCulture());
            }

            return TelemetryConsent.NotAsked;
        }

        /// <summary>Maps a recorded decision value to a consent state.</summary>
        internal static TelemetryConsent ParseConsent(string value)
        {
            // Comparison is ordinal, so a value that differs only in case maps to Unknown.
            if (value == StringCache.GetString99())
            {
                return TelemetryConsent.Granted;
            }

            if (value == StringCache.GetString100())
            {
                return TelemetryConsent.Revoked;
            }

            if (value == StringCache.GetString79())
            {
                return TelemetryConsent.NotAsked;
            }

            return TelemetryConsent.Unknown;
        }

        /// <summary>Writes a file so that a reader never sees part of it.</summary>
        internal static void WriteFileAtomically(string path, string content)
        {
            string directoryName = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            // A random suffix lets writers to the same path each use their own temporary file.
            string tempPath = path + StringCache.GetString30() + Guid.NewGuid().ToString(StringCache.GetString10()).Substring(0, 8);
            try
            {
                File.WriteAllBytes(tempPath, Encoding.UTF8.GetBytes(content));
                // The rename replaces the target in one step, so readers see either the old
                // content or the new content, never a mix.
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                try
                {
                    // After a successful move the temporary file is already gone; the delete only
                    // cleans up after a failed write, and its errors are ignored.
                    File.Delete(tempPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>Enumerates the record files in one folder, sorted ordinally.</summary>
        /// <remarks>A folder that cannot be listed contributes nothing.</remarks>
        internal static List<string> ListOutboxFiles(string folder)
        {
            List<string> files = new List<string>();
            try
            {
                if (!Directory.Exists(folder))
                {
                    return files;
                }

                // A listing error partway through keeps the files already added.
                files.AddRange(Directory.EnumerateFiles(folder, StringCache.GetString58()));
            }
            catch (Exception)
            {
            }

            files.Sort(StringComparer.Ordinal);
            return files;
        }

        /// <summary>Reads one file's JSON, retrying once while it may be being replaced.</summary>
        /// <returns><c>null</c> if it cannot be read.</returns>
        internal static JsonCodec.JsonValue ReadJsonDocument(string path)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                FileStream fileStream = null;
                try
                {
                    // Sharing ReadWrite and Delete lets a concurrent rename replace the file while
                    // it is being read.
                    fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8, false);
                    // Once the reader owns the stream it disposes it, so the local is cleared to
                    // keep the finally block from disposing it a second time.
                    fileStream = null;
                    return JsonCodec.Parse(streamReader.ReadToEnd());
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
                catch (DirectoryNotFoundException)
                {
                    return null;
                }
                catch (IOException)
                {
                    // Other IO errors get one retry after a short pause; a second failure returns
                    // null.
                    if (attempt == 1)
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

                Thread.Sleep(5);
            }

            return null;
        }

        /// <summary>What the outbox holds about one product's consent.</summary>
        internal sealed class ConsentState
        {
            /// <summary>The latest acceptance record, if any.</summary>
            internal AcceptanceRecord Record;

            /// <summary>Whether the product has any record.</summary>
            internal bool HasRecords;

            /// <summary>The latest recorded grant or revocation.</summary>
            internal TelemetryConsent Consent = TelemetryConsent.NotAsked;
        }

        /// <summary>The catalogs of one installation's agreements file.</summary>
        internal sealed class AcceptanceSet
        {
            private readonly List<AgreementCatalog> items = new List<AgreementCatalog>();

            /// <summary>Gets the catalogs.</summary>
            internal List<AgreementCatalog> Items
            {
                get
                {
                    return items;
                }
            }

            /// <summary>Finds a catalog by its identifier.</summary>
            /// <returns>The catalog, or <c>null</c> if there is none.</returns>
            internal AgreementCatalog Find(Guid catalogId)
            {
                foreach (AgreementCatalog catalog in Items)
                {
                    if (catalog.GetCatalogId() == catalogId)
                    {
                        return catalog;
                    }
                }

                return null;
            }
        }
    }
}
