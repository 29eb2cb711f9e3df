/*
 * Keeps one process-wide timer that, every two seconds, rebuilds a text state for each watched
 * product's telemetry consent and acceptances, and raises change events on that product's clients
 * when the state differs from the remembered one. Register creates the watcher for the first
 * client and Unregister disposes it when the last client leaves. The shared sync lock guards both
 * the client table and the remembered states. A tick copies the subscribed clients under the lock,
 * then reads the agreement store without holding it. The first state seen for a product only sets
 * a baseline and raises nothing.
 */
using App.Strings;
using IxveLor.SDK;
using IxveLor.SDK.Legal;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Licensing
{
    /// <summary>
    /// Polls the recorded consent and acceptance of watched products and notifies their clients on change.
    /// </summary>
    internal sealed class ConsentWatcher : IDisposable
    {
        /// <summary>The interval between checks, in milliseconds.</summary>
        private const int PollIntervalMs = 2000;

        /// <summary>The source every failure inside the poll is reported under.</summary>
        private const string DiagnosticSource = "Legal.Watcher";

        /// <summary>The marker of the consent part of a state.</summary>
        private const char ConsentPart = 'T';

        /// <summary>The marker of the acceptance part of a state.</summary>
        private const char AcceptancePart = 'A';

        /// <summary>Guards the watcher and its client table.</summary>
        private static readonly object sync = new object();

        /// <summary>The one poll per process.</summary>
        private static ConsentWatcher instance;

        /// <summary>The remembered state of each watched product.</summary>
        private static readonly Dictionary<string, string> lastStates = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Clients by the product they watch.</summary>
        private readonly Dictionary<string, HashSet<AgreementClient>> clients = new Dictionary<string, HashSet<AgreementClient>>(StringComparer.Ordinal);

        /// <summary>The timer driving the poll.</summary>
        private readonly Timer timer;

        /// <summary>Set while a poll is running, so ticks do not overlap.</summary>
        private long running;

        /// <summary>Set once the poll has been disposed.</summary>
        private bool disposed;

        private ConsentWatcher()
        {
            // Both the due time and the period are PollIntervalMs, so the first check runs two
            // seconds after the watcher is created.
            timer = new Timer(OnTick, null, PollIntervalMs, PollIntervalMs);
        }

        /// <summary>Starts watching for a client, and when the first one arrives starts the poll.</summary>
        internal static void Register(AgreementClient client)
        {
            lock (sync)
            {
                if (instance == null)
                {
                    instance = new ConsentWatcher();
                }

                // Clients are grouped by product key; registering the same client twice keeps it
                // once, because the set ignores duplicates.
                if (!instance.clients.TryGetValue(client.GetProductKey(), out var set))
                {
                    set = new HashSet<AgreementClient>();
                    instance.clients[client.GetProductKey()] = set;
                }

                set.Add(client);
            }
        }

        /// <summary>Stops watching for a client, and disposes the poll once nothing is watched.</summary>
        internal static void Unregister(AgreementClient client)
        {
            ConsentWatcher watcher;
            lock (sync)
            {
                // A client that was never registered, or whose watcher is already gone, leaves
                // everything unchanged.
                if (instance == null || !instance.clients.TryGetValue(client.GetProductKey(), out var set) || !set.Remove(client))
                {
                    return;
                }

                if (set.Count == 0)
                {
                    instance.clients.Remove(client.GetProductKey());
                }

                // The watcher is captured inside the lock and disposed after the lock is released;
                // Dispose takes the same lock itself.
                watcher = instance;
                if (instance.clients.Count > 0)
                {
                    return;
                }
            }

            watcher.Dispose();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            lock (sync)
            {
                if (instance == this)
                {
                    instance = null;
                }

                // Poll checks this flag under the lock before reading any state, so a tick that
                // reaches Poll after disposal does nothing.
                disposed = true;
            }

            // lastStates is static and is not cleared here, so a later watcher compares against
            // the states remembered by this one.
            timer.Dispose();
        }

        private void OnTick(object state)
        {
            // Exchange sets the flag and returns its old value; if a previous tick is still
            // polling, this tick is dropped rather than run alongside it.
            if (Interlocked.Exchange(ref running, 1L) == 1)
            {
                return;
            }

            try
            {
                Poll();
            }
            catch (Exception ex)
            {
                // A failure ends the whole tick; products not yet checked are checked again on the
                // next tick.
                IxveLorLicense.WriteDiagnostic(string.Format(CultureInfo.InvariantCulture, StringCache.GetString60(), StringCache.GetString101(), ex.GetType().Name, ex.Message));
            }
            finally
            {
                // Clearing the flag in finally lets later ticks run even after a failure.
                Interlocked.Exchange(ref running, 0L);
            }
        }

        private void Poll()
        {
            // Product keys and their clients are copied under the lock so that the slow file reads
            // below run without holding it.
            List<KeyValuePair<string, List<AgreementClient>>> pending = new List<KeyValuePair<string, List<AgreementClient>>>();
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }

                foreach (KeyValuePair<string, HashSet<AgreementClient>> entry in clients)
                {
                    List<AgreementClient> subscribed = null;
                    foreach (AgreementClient client in entry.Value)
                    {
                        // Clients with no subscribers are skipped, and a product with none of them
                        // is not checked this tick.
                        if (client.HasSubscribers())
                        {
                            (subscribed ?? (subscribed = new List<AgreementClient>())).Add(client);
                        }
                    }

                    if (subscribed != null)
                    {
                        pending.Add(new KeyValuePair<string, List<AgreementClient>>(entry.Key, subscribed));
                    }
                }
            }

            foreach (KeyValuePair<string, List<AgreementClient>> entry in pending)
            {
                string productKey = entry.Key;
                // Building the state reads the outbox and the agreement files, and through
                // ResolveTelemetryConsent it may also write the product's file once per
                // installation and product in this process.
                string current = BuildState(productKey);
                string previous;
                lock (sync)
                {
                    // The first state for a product is stored as a baseline and no event is
                    // raised, so the first tick that checks a product never notifies.
                    if (!lastStates.TryGetValue(productKey, out previous) || previous == null)
                    {
                        lastStates[productKey] = current;
                        continue;
                    }

                    if (string.Equals(previous, current, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // The new state is stored before any event is raised, so each difference is
                    // reported once, even if a handler throws.
                    lastStates[productKey] = current;
                }

                // When a marker is missing from both states, ExtractPart yields null for each and
                // they compare as equal, so that part counts as unchanged.
                bool consentChanged = !string.Equals(ExtractPart(previous, 'T'), ExtractPart(current, 'T'), StringComparison.Ordinal);
                bool acceptanceChanged = !string.Equals(ExtractPart(previous, 'A'), ExtractPart(current, 'A'), StringComparison.Ordinal);
                foreach (AgreementClient client in entry.Value)
                {
                    if (consentChanged)
                    {
                        client.RaiseChanged(AgreementChangeKind.TelemetryConsentChanged);
                    }

                    if (acceptanceChanged)
                    {
                        client.RaiseChanged(AgreementChangeKind.AcceptanceChanged);
                    }
                }
            }
        }

        /// <summary>Builds the comparable state of one product: its consent and its acceptances.</summary>
        private static string BuildState(string productKey)
        {
            TelemetryConsent consent = AgreementStore.ResolveTelemetryConsent(productKey, InstallationIdProvider.GetInstallationId());
            AgreementStore.ConsentState consentState = AgreementStore.GetConsentState(productKey);
            StringBuilder stringBuilder = new StringBuilder(64);
            // The leading '|' is what lets ExtractPart find the consent marker as "|T:".
            stringBuilder.Append('|');
            stringBuilder.Append('T').Append(':').Append((int)consent);
            // Whether the outbox holds any record for the product is part of the state, so a first
            // record changes the state even when the resolved consent stays the same.
            stringBuilder.Append(StringCache.GetString102()).Append(consentState.HasRecords ? '1' : '0');
            stringBuilder.Append(StringCache.GetString16()).Append('A').Append(':').Append(DescribeAcceptances(productKey));
            return stringBuilder.ToString();
        }

        /// <summary>Lists the product's acceptance records and the versions in its installation's catalog.</summary>
        private static string DescribeAcceptances(string productKey)
        {
            StringBuilder stringBuilder = new StringBuilder(128);
            // ReadAllAgreements sorts records by file name, so an unchanged outbox yields the same
            // text on every tick.
            foreach (AcceptanceRecord record in AgreementStore.ReadAllAgreements())
            {
                if (string.Equals(record.GetAgreementCode(), productKey, StringComparison.Ordinal) && string.Equals(record.GetNotes(), StringCache.GetString67(), StringComparison.Ordinal))
                {
                    // Each acceptance adds its text hash, title and acceptance time in ticks, so
                    // accepting the same text again at a later time still changes the state.
                    stringBuilder.Append(record.GetTextHash()).Append('=').Append(record.Title).Append('=')
                        .Append(record.GetAcceptedUtc().Ticks.ToString(CultureInfo.InvariantCulture))
                        .Append(StringCache.GetString103());
                }
            }

            Guid? installationId = InstallationIdProvider.GetInstallationId();
            if (installationId.HasValue)
            {
                // Catalog versions are included only when the product's settings link has a studio
                // id; that id selects the catalog in the installation's agreements file.
                Guid? studioId = CloudSettingsLoader.SettingsLink.ReadLink(installationId.Value, productKey)?.StudioId();
                if (studioId.HasValue)
                {
                    AgreementCatalog catalog = AgreementStore.GetAcceptanceSet(installationId.Value)?.Find(studioId.Value);
                    if (catalog != null)
                    {
                        foreach (AgreementEntry entry in catalog.GetEntries())
                        {
                            foreach (AgreementVersion version in entry.GetVersions())
                            {
                                // A version with no acceptance time gets a fixed placeholder in
                                // place of its ticks, so gaining a time changes the state.
                                stringBuilder.Append(entry.GetCode()).Append('=').Append(version.GetHash())
                                    .Append('=')
                                    .Append(version.GetAcceptedUtc()?.Ticks.ToString(CultureInfo.InvariantCulture) ?? StringCache.GetString104())
                                    .Append(StringCache.GetString105());
                            }
                        }
                    }
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>Returns a state from the marker of one part onwards.</summary>
        /// <returns><c>null</c> if the state has no such part.</returns>
        private static string ExtractPart(string state, char part)
        {
            // The marker is '|', the part letter and ':'; the result starts at the letter, drops
            // the '|', and runs to the end of the state.
            int index = state.IndexOf("|" + part + ":", StringComparison.Ordinal);
            if (index < 0)
            {
                return null;
            }

            return state.Substring(index + 1);
        }
    }
}
