using System;
using System.Collections.Generic;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// The panel's in-session memory of which licensed products the local scan has found installed, beyond
    /// what the paged static scan has shown so far. The scan finds a product by its UpgradeCode, so one
    /// remembered here overrides the generic server-status gate: without it a product installed this session
    /// way past the first pages still shows a download that adds a second copy, and one installed in a
    /// previous session would blink its real action only for high-confidence discovery to erase it again.
    /// </summary>
    /// <remarks>
    /// Shared by <see cref="MyFunctionsSection"/> and <see cref="PluginsSection"/>, which build their product
    /// cards independently off the same singleton. Access is guarded by a lock. Once remembered, "seen
    /// installed" stays true for the rest of the session - hence the explicit
    /// <see cref="Reverify"/> pass that probes what it remembered and forgets whatever is gone.
    /// </remarks>
    public static class SessionLocalInstallCache
    {
        /// <summary>
        /// A null value still means "seen installed"; it just cannot be rechecked by Reverify, so
        /// such entries stay for the whole session.
        /// </summary>
        private static readonly Dictionary<Guid, LocalInstallEvidence?> _foundOnDisk = new Dictionary<Guid, LocalInstallEvidence?>();
        private static readonly object _lock = new object();

        /// <summary>Remembers a product as installed with no captured path evidence (legacy callers).</summary>
        public static void Remember(Guid productId) => Remember(productId, null);

        /// <summary>Remembers a product as installed, with the scan's path evidence when it had any.</summary>
        public static void Remember(Guid productId, LocalInstallEvidence? evidence)
        {
            // Guid.Empty is never stored, so an unidentified product cannot be marked installed
            // for every card that lacks an id.
            if (productId == Guid.Empty)
                return;
            lock (_lock)
                _foundOnDisk[productId] = evidence;
        }

        /// <summary>
        /// Probes every remembered product that carries evidence and forgets the ones whose install is gone.
        /// Closes the in-session uninstall gap: without it a product removed during the session would stay
        /// remembered as installed.
        /// </summary>
        /// <returns>How many remembered products were forgotten.</returns>
        public static int Reverify(Func<LocalInstallEvidence, bool> stillOnDisk)
        {
            if (stillOnDisk is null)
                throw new ArgumentNullException(nameof(stillOnDisk));

            // The probe runs outside the lock on a copy, because disk checks can be slow and must
            // not block Remember or Contains on other threads.
            List<KeyValuePair<Guid, LocalInstallEvidence?>> snapshot;
            lock (_lock)
                snapshot = new List<KeyValuePair<Guid, LocalInstallEvidence?>>(_foundOnDisk);

            var forgotten = 0;
            foreach (var entry in snapshot)
            {
                if (entry.Value is null)
                    continue;

                bool stillThere;
                // A probe that throws counts as inconclusive: the entry is kept rather than
                // forgotten on an error.
                try { stillThere = stillOnDisk(entry.Value); }
                catch { continue; }

                if (stillThere)
                    continue;

                lock (_lock)
                {
                    // Forget the exact evidence probed: a concurrent Remember may have replaced it.
                    if (_foundOnDisk.TryGetValue(entry.Key, out var current) && ReferenceEquals(current, entry.Value))
                    {
                        _foundOnDisk.Remove(entry.Key);
                        forgotten++;
                    }
                }
            }
            // Counts only entries actually removed; skipped, null-evidence and concurrently
            // replaced ones are excluded.
            return forgotten;
        }

        /// <summary>True once the local scan has found the product installed this session.</summary>
        public static bool Contains(Guid productId)
        {
            lock (_lock)
            {
                // Membership alone decides, whatever the evidence, including null.
                return _foundOnDisk.ContainsKey(productId);
            }
        }

        /// <summary>Drops a product so the next scan re-decides its state (tests, repair flows).</summary>
        public static void Forget(Guid productId)
        {
            if (productId == Guid.Empty)
                return;
            lock (_lock)
            {
                _foundOnDisk.Remove(productId);
            }
        }

        /// <summary>Test-only reset of the known-installed set.</summary>
        public static void ResetForTests()
        {
            lock (_lock)
            {
                _foundOnDisk.Clear();
            }
        }
    }

    /// <summary>
    /// Evidence captured with a session install sighting. Carries the INSTALLED entry's own UpgradeCode
    /// from the Installer database rather than trusting the product's current meta, so the
    /// <see cref="ProductPathResolver"/> precondition holds when a product re-files under new codes later
    /// in the same session - a stale card must never probe another product's directory.
    /// </summary>
    public sealed class LocalInstallEvidence
    {
        /// <summary>Creates the captured evidence.</summary>
        /// <param name="productSlug">The slug the card was rendered from when the scan ran.</param>
        /// <param name="upgradeCode">The installed entry's UpgradeCode.</param>
        /// <param name="isMsi">True when an MSI entry proved the install.</param>
        /// <param name="productId">
        /// Soft contract: <see cref="Guid.Empty"/> falls back to the slug-only probe, which works but loses
        /// the stale-card guard when the product re-files under new codes later in the session.
        /// </param>
        public LocalInstallEvidence(string productSlug, Guid? upgradeCode, bool isMsi, Guid productId = default)
        {
            // A null slug is stored as empty so probes never deal with a null slug.
            ProductSlug = productSlug ?? string.Empty;
            UpgradeCode = upgradeCode;
            IsMsi = isMsi;
            ProductId = productId;
        }

        /// <summary>The slug of the product the sighting was rendered from.</summary>
        public string ProductSlug { get; }

        /// <summary>The product id the sighting was rendered from (Guid.Empty = unknown, slug-only probe).</summary>
        public Guid ProductId { get; }

        /// <summary>The installed entry's own UpgradeCode; null when the install carried none.</summary>
        public Guid? UpgradeCode { get; }

        /// <summary>True when an MSI entry proved the install - a Registry-only sighting stays false.</summary>
        public bool IsMsi { get; }
    }
}
