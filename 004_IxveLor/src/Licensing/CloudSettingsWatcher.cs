/*
 * Keeps one shared watcher alive while any cloud settings client is registered and compares what
 * it reads from the local cache against what it saw on earlier ticks. Register creates the
 * instance on first use, and Unregister disposes it once the last product key is removed. Each
 * tick copies the clients that have handlers, checks the cache header's availability and the
 * folder's revision, and only then reads each client's scope snapshots, reporting per-document
 * differences through OnChanged. The busy flag lets one tick run at a time, so the availability,
 * revision and snapshot state is only touched by one poll at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using App.Strings;
using IxveLor.SDK;
using IxveLor.SDK.Settings;

namespace Licensing
{
    /// <summary>
    /// Polls the local cloud settings cache on a timer and raises change events on the
    /// clients that have subscribers. One watcher serves every registered product and is
    /// disposed when the last one is removed.
    /// </summary>
    internal sealed class CloudSettingsWatcher : IDisposable
    {
        /// <summary>
        /// Both the delay before the first tick and the interval between ticks.
        /// </summary>
        private const int PollIntervalMilliseconds = 2000;

        private static readonly object StateLock = new object();
        /// <summary>
        /// Created and cleared only under StateLock.
        /// </summary>
        private static CloudSettingsWatcher? instance;

        private readonly Timer timer;
        private bool lastAvailable;
        /// <summary>
        /// Keeps the very first poll from reporting an availability change, since nothing was seen
        /// before it.
        /// </summary>
        private bool hasPolled;
        /// <summary>
        /// 0 while idle and 1 while a tick runs; changed only through Interlocked.
        /// </summary>
        private long busy;
        /// <summary>
        /// Keyed by product key, so registering another client with the same key replaces the
        /// earlier one.
        /// </summary>
        private readonly Dictionary<string, CloudSettingsClient> clients = new Dictionary<string, CloudSettingsClient>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by product key joined with scope name.
        /// </summary>
        private readonly Dictionary<string, ProductSnapshot> snapshots = new Dictionary<string, ProductSnapshot>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> revisions = new Dictionary<string, long>(StringComparer.Ordinal);

        private CloudSettingsWatcher()
        {
            // A System.Threading.Timer, so ticks run on thread-pool threads.
            timer = new Timer(OnTimer, null, PollIntervalMilliseconds, PollIntervalMilliseconds);
        }

        internal static void Register(CloudSettingsClient client)
        {
            lock (StateLock)
            {
                if (instance == null)
                {
                    instance = new CloudSettingsWatcher();
                }
                instance.clients[client.ProductKey] = client;
            }
        }

        internal static void Unregister(string productKey)
        {
            CloudSettingsWatcher retiring;
            lock (StateLock)
            {
                // No instance or an unknown key leaves everything as it is.
                if (instance == null || !instance.clients.Remove(productKey))
                {
                    return;
                }
                retiring = instance;
                if (instance.clients.Count > 0)
                {
                    return;
                }
            }
            // Disposed outside the lock, since Dispose takes StateLock itself.
            retiring.Dispose();
        }

        public void Dispose()
        {
            lock (StateLock)
            {
                // The shared field is cleared only if it still points here, so disposing a retired
                // watcher cannot drop a newer one.
                if (ReferenceEquals(instance, this))
                {
                    instance = null;
                }
            }
            timer.Dispose();
        }

        // A tick that arrives while the previous one is still running is skipped.
        private void OnTimer(object? state)
        {
            // Setting the flag and reading its old value happen in one step, so only one tick at a
            // time gets past this check.
            if (Interlocked.Exchange(ref busy, 1L) == 1L)
            {
                return;
            }
            try
            {
                Poll();
            }
            catch (Exception exception)
            {
                IxveLorLicense.WriteDiagnostic(string.Format(CultureInfo.InvariantCulture, StringCache.GetString60(), StringCache.GetString61(), exception.GetType().Name, exception.Message));
            }
            finally
            {
                // Cleared in finally so an exception in Poll cannot block every later tick.
                Interlocked.Exchange(ref busy, 0L);
            }
        }

        private void Poll()
        {
            List<CloudSettingsClient> subscribed;
            lock (StateLock)
            {
                // The copy is taken under the lock so registrations can change while this poll
                // runs outside it.
                subscribed = new List<CloudSettingsClient>(clients.Count);
                foreach (CloudSettingsClient client in clients.Values)
                {
                    if (client.HasSubscribers)
                    {
                        subscribed.Add(client);
                    }
                }
            }
            // With no handlers anywhere, the cache is not read at all.
            if (subscribed.Count == 0)
            {
                return;
            }

            CloudSettingsLoader.CloudSettingsHeader header = CloudSettingsLoader.CloudSettingsHeader.ReadHeader();
            bool available = header != null && header.IsActive();
            // Example: available on the first poll reports nothing; unavailable on the next raises
            // AvailabilityChanged for each subscribed client and then returns below.
            bool availabilityChanged = hasPolled && available != lastAvailable;
            if (availabilityChanged)
            {
                foreach (CloudSettingsClient client in subscribed)
                {
                    client.OnChanged(new CloudSettingsChangedEventArgs(CloudSettingsChangeKind.AvailabilityChanged, null, client.DefaultScope, CloudSettingsConflictResolution.Unknown, null));
                }
            }
            lastAvailable = available;
            hasPolled = true;
            if (header == null || !available)
            {
                return;
            }

            // Documents are only compared when the folder's revision moved or availability changed.
            string folderKey = header.DocumentId().ToString(StringCache.GetString10());
            // A missing or unparsable history file, or any read error, gives revision 0.
            long revision = ReadRevision(header.DocumentId());
            // A folder seen for the first time counts as changed, so its scopes are read and
            // recorded on the first available poll.
            bool revisionChanged = !revisions.TryGetValue(folderKey, out long previousRevision) || previousRevision != revision;
            revisions[folderKey] = revision;
            if (!revisionChanged && !availabilityChanged)
            {
                return;
            }
            foreach (CloudSettingsClient client in subscribed)
            {
                DeliverChanges(client, header);
            }
        }

        private static long ReadRevision(Guid folderId)
        {
            try
            {
                return long.TryParse(File.ReadAllText(CloudSettingsStorage.GetHistoryPath(folderId)).Trim(), out long revision) ? revision : 0L;
            }
            catch (Exception)
            {
                return 0L;
            }
        }

        private void DeliverChanges(CloudSettingsClient client, CloudSettingsLoader.CloudSettingsHeader header)
        {
            foreach ((CloudSettingsScope scope, string scopeName, string path) in client.BuildScopeKeys(header))
            {
                string snapshotKey = client.ProductKey + StringCache.GetString16() + scopeName;
                CloudSettingsLoader.CloudSettingsSnapshot current = CloudSettingsLoader.CloudSettingsSnapshot.ReadSnapshot(path);
                // A scope whose snapshot cannot be read is skipped and keeps its earlier record.
                if (current == null)
                {
                    continue;
                }

                snapshots.TryGetValue(snapshotKey, out ProductSnapshot? previous);
                // A different snapshot id means the scope was replaced: the old record is dropped,
                // SpaceReset is raised, and the new snapshot is then only recorded, not compared.
                if (previous != null && previous.FolderId != current.SnapshotId())
                {
                    snapshots.Remove(snapshotKey);
                    previous = null;
                    client.OnChanged(new CloudSettingsChangedEventArgs(CloudSettingsChangeKind.SpaceReset, null, scope, CloudSettingsConflictResolution.Unknown, null));
                }

                // The first sight of a scope only records it; changes are reported from the second on.
                if (previous == null)
                {
                    StoreSnapshot(snapshotKey, current);
                    continue;
                }

                // Only documents in the current snapshot are compared; one that vanished from it
                // raises nothing.
                foreach (CloudSettingsLoader.CloudSettingEntry entry in current.Entries().Values)
                {
                    // A document missing from the earlier snapshot compares against a zeroed
                    // struct: version 0, not deleted, the state enum's default value.
                    previous.Documents.TryGetValue(entry.Key, out DocumentSnapshot before);
                    DocumentSnapshot after = new DocumentSnapshot(entry.Version(), entry.IsDeleted(), entry.SyncState(), entry.Owner());
                    // The fourth snapshot field takes no part in this comparison.
                    if (before.GetVersion() == after.GetVersion() && before.IsDeleted() == after.IsDeleted() && before.GetState() == after.GetState())
                    {
                        continue;
                    }

                    if (before.GetState() == CloudSettingsDocumentState.Conflict && after.GetState() == CloudSettingsDocumentState.Synced)
                    {
                        // Example: a conflict at version 5 that becomes synced at version 6
                        // reports TakeCloud; synced at version 5 reports KeepLocal.
                        CloudSettingsConflictResolution resolution = after.GetVersion() > before.GetVersion() ? CloudSettingsConflictResolution.TakeCloud : CloudSettingsConflictResolution.KeepLocal;
                        client.OnChanged(new CloudSettingsChangedEventArgs(CloudSettingsChangeKind.ConflictResolved, entry.Key, scope, resolution, null));
                    }
                    else if (after.GetState() == CloudSettingsDocumentState.Rejected)
                    {
                        // Passes the fourth snapshot value, which was taken from the entry's
                        // Owner.
                        client.OnChanged(new CloudSettingsChangedEventArgs(CloudSettingsChangeKind.UploadRejected, entry.Key, scope, CloudSettingsConflictResolution.Unknown, after.GetHash()));
                    }
                    else if (after.GetState() == CloudSettingsDocumentState.Conflict)
                    {
                        client.OnChanged(new CloudSettingsChangedEventArgs(CloudSettingsChangeKind.ConflictDetected, entry.Key, scope, CloudSettingsConflictResolution.Unknown, null));
                    }
                    else
                    {
                        client.OnChanged(new CloudSettingsChangedEventArgs(CloudSettingsChangeKind.RemoteUpdate, entry.Key, scope, CloudSettingsConflictResolution.Unknown, null));
                    }
                }
                // Replaces the whole earlier record, so the next poll compares against this one.
                StoreSnapshot(snapshotKey, current);
            }
        }

        private void StoreSnapshot(string snapshotKey, CloudSettingsLoader.CloudSettingsSnapshot current)
        {
            // A new object each time, so a stored snapshot is never edited in place.
            ProductSnapshot snapshot = new ProductSnapshot();
            snapshot.FolderId = current.SnapshotId();
            snapshot.Revision = current.Revision();
            foreach (CloudSettingsLoader.CloudSettingEntry entry in current.Entries().Values)
            {
                snapshot.Documents[entry.Key] = new DocumentSnapshot(entry.Version(), entry.IsDeleted(), entry.SyncState(), entry.Owner());
            }
            snapshots[snapshotKey] = snapshot;
        }
    }
}
