/*
 * Answers, records and watches one product's agreement acceptance and telemetry consent, backed by
 * AgreementStore, the account catalog reached through the settings link, and ConsentFacade.
 * IxveLorAgreements.For builds an AgreementClient with a normalized product key, ensures telemetry
 * consent for it and logs the calling assembly. GetState checks its input, then Resolve prefers a
 * line recorded on this machine over the account catalog, and ResultOf picks the reported source.
 * Accept and SetTelemetryConsent write through the store and then refresh at once the telemetry
 * cache that the TelemetryConsent property otherwise reuses for two seconds. Subscribing to
 * Changed registers the client with ConsentWatcher, and removing the last handler unregisters it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using App.Strings;
using Licensing;
using IxveLor.SDK.Settings;

namespace IxveLor.SDK.Legal
{
    /// <summary>
    /// The acceptance surface for one product. Obtained through
    /// <see cref="IxveLorAgreements.For"/>.
    /// </summary>
    public sealed class AgreementClient
    {
        internal AgreementClient(string productKey)
        {
            this.productKey = productKey;
        }

        /// <summary>
        /// Every store read and write and every consent lookup this client makes is keyed by this
        /// value.
        /// </summary>
        private readonly string productKey;
        private EventHandler<AgreementChangedEventArgs>? changed;
        /// <summary>
        /// Guards only the add and remove accessors; other readers of changed in this class do not
        /// take it.
        /// </summary>
        private readonly object changedLock = new object();

        // Outside the public surface: callers use IxveLorAgreements.For.
        internal string GetProductKey()
        {
            return productKey;
        }

        /// <summary>
        /// Fires when the acceptance state for this product changes.
        /// </summary>
        public event EventHandler<AgreementChangedEventArgs> Changed
        {
            add
            {
                if (value == null) return;
                lock (changedLock)
                {
                    changed += value;
                    // Called on each non-null add, not only the first; the matching Unregister
                    // happens only once the last handler is gone.
                    ConsentWatcher.Register(this);
                }
            }
            remove
            {
                if (value == null) return;
                lock (changedLock)
                {
                    changed -= value;
                    // Removing the last handler leaves the delegate null, which is the signal to
                    // stop being watched; removing a handler that was never added leaves the list
                    // unchanged.
                    if (changed == null)
                    {
                        ConsentWatcher.Unregister(this);
                    }
                }
            }
        }

        internal bool HasSubscribers()
        {
            return changed != null;
        }

        internal void RaiseChanged(AgreementChangeKind kind)
        {
            // The delegate is passed as read, so with no handlers RaiseEventSafely receives null;
            // a new args object is built for each raise.
            IxveLorLicense.RaiseEventSafely(changed, new AgreementChangedEventArgs(kind), StringCache.GetString62());
        }

        /// <summary>
        /// Resolves <see cref="AgreementAcceptance.Unknown"/> for an invalid code or hash and for
        /// any failure - a caller gating something on this line must not read a store that failed
        /// to answer as a refusal from the person.
        /// </summary>
        public AgreementState GetState(string agreementCode, string textSha256)
        {
            // The check runs before any store access, so a malformed code or digest never reaches
            // the store; the agreement code is checked with the product-name rule.
            if (!AgreementStore.IsValidProductName(agreementCode) || !AgreementStore.IsValidHexDigest(textSha256))
            {
                return new AgreementState(AgreementAcceptance.Unknown, null, TelemetryConsent.Unknown, AgreementStateSource.Unknown, false);
            }
            try
            {
                return Resolve(agreementCode, textSha256);
            }
            catch (Exception exception)
            {
                // The diagnostic carries the exception's type name and message, and the caller
                // then gets Unknown rather than NotAccepted.
                IxveLorLicense.WriteDiagnostic(StringCache.GetString63() + exception.GetType().Name + StringCache.GetString12() + exception.Message);
                return new AgreementState(AgreementAcceptance.Unknown, null, TelemetryConsent.Unknown, AgreementStateSource.Unknown, false);
            }
        }

        // A line recorded on this machine wins; its time falls back to the account catalog's
        // when the line carries none. Otherwise the account catalog alone decides.
        private AgreementState Resolve(string agreementCode, string textSha256)
        {
            // Without an installation id no settings link or acceptance set is read, so catalog
            // stays null and only a machine line can produce Accepted.
            Guid? installationId = InstallationIdProvider.GetInstallationId();
            Guid? folderId = null;
            AgreementStore.AcceptanceSet? acceptances = null;
            if (installationId != null)
            {
                // A missing link gives a null folder id through the null-conditional, which also
                // leaves catalog null below.
                folderId = CloudSettingsLoader.SettingsLink.ReadLink(installationId.Value, productKey)?.StudioId();
                acceptances = AgreementStore.GetAcceptanceSet(installationId.Value);
            }

            // The account catalog is used only when both the linked folder and the installation's
            // acceptance set exist.
            AgreementCatalog? catalog = folderId != null ? acceptances?.Find(folderId.Value) : null;
            // Its HasRecords flag becomes HasPendingUpload on every result from this method.
            AgreementStore.ConsentState consent = AgreementStore.GetConsentState(productKey);
            TelemetryConsent telemetry = AgreementStore.ResolveTelemetryConsent(productKey, installationId);
            AcceptanceRecord? machine = AgreementStore.FindAgreement(productKey, agreementCode, textSha256);
            if (machine != null)
            {
                // A default DateTime on the machine line means no time was recorded; the catalog's
                // time for the same code and hash is used instead, and if that is null too the
                // result is Accepted with no time.
                DateTime? moment = machine.GetAcceptedUtc() != default(DateTime) ? machine.GetAcceptedUtc() : catalog?.FindAcceptedAt(agreementCode, textSha256);
                return ResultOf(AgreementAcceptance.Accepted, moment, telemetry, AgreementStateSource.Machine, consent.HasRecords);
            }
            // A catalog version whose time is null counts here as not accepted.
            DateTime? cloudMoment = catalog?.FindAcceptedAt(agreementCode, textSha256);
            if (cloudMoment != null)
            {
                return ResultOf(AgreementAcceptance.Accepted, cloudMoment, telemetry, AgreementStateSource.Account, consent.HasRecords);
            }
            // Source is passed as Unknown; ResultOf may still turn it into Consent.
            return ResultOf(AgreementAcceptance.NotAccepted, null, telemetry, AgreementStateSource.Unknown, consent.HasRecords);
        }

        private AgreementState ResultOf(AgreementAcceptance acceptance, DateTime? acceptedAtUtc, TelemetryConsent telemetry, AgreementStateSource firstSource, bool hasPendingUpload)
        {
            // A concrete source from the caller always wins; otherwise Consent is reported only
            // for Revoked or NotAsked telemetry. Example: NotAccepted with Revoked gives Source
            // Consent, while NotAccepted with Unknown telemetry stays Unknown.
            AgreementStateSource source = firstSource != AgreementStateSource.Unknown
                ? firstSource
                : (telemetry == TelemetryConsent.Revoked || telemetry == TelemetryConsent.NotAsked)
                    ? AgreementStateSource.Consent
                    : AgreementStateSource.Unknown;
            return new AgreementState(acceptance, acceptedAtUtc, telemetry, source, hasPendingUpload);
        }

        /// <summary>
        /// Record the person's acceptance of the agreement text whose hash is given, and
        /// optionally their telemetry consent with it.
        /// <see cref="AgreementWriteOutcome.Stored"/> means the acceptance was recorded.
        /// </summary>
        public AgreementWriteResult Accept(string agreementCode, string textSha256, string? title, bool telemetryConsent)
        {
            // Each check returns Invalid with its own message, and nothing is written.
            if (!AgreementStore.IsValidProductName(agreementCode))
            {
                return new AgreementWriteResult(AgreementWriteOutcome.Invalid, StringCache.GetString64());
            }
            if (!AgreementStore.IsValidHexDigest(textSha256))
            {
                return new AgreementWriteResult(AgreementWriteOutcome.Invalid, StringCache.GetString65());
            }
            // A null title is allowed; 200 characters pass and 201 are refused.
            if (title != null && title.Length > 200)
            {
                return new AgreementWriteResult(AgreementWriteOutcome.Invalid, StringCache.GetString66());
            }
            try
            {
                // The acceptance line is written first; if it is not stored, no telemetry consent
                // is written either.
                if (!AgreementStore.TryRecordAgreement(productKey, StringCache.GetString67(), agreementCode, textSha256, title))
                {
                    return new AgreementWriteResult(AgreementWriteOutcome.Failed, StringCache.GetString68());
                }
                if (telemetryConsent)
                {
                    // This write's result is not checked, so Accept still reports Stored when only
                    // it fails; passing false records nothing about telemetry rather than a
                    // refusal.
                    AgreementStore.TryRecordAgreement(productKey, StringCache.GetString69(), null, null, null);
                    // An exception here lands in the catch below and makes the call Failed even
                    // though the acceptance line was already written.
                    RefreshTelemetry();
                }
                return new AgreementWriteResult(AgreementWriteOutcome.Stored, null);
            }
            catch (Exception exception)
            {
                IxveLorLicense.WriteDiagnostic(StringCache.GetString70() + exception.GetType().Name + StringCache.GetString12() + exception.Message);
                return new AgreementWriteResult(AgreementWriteOutcome.Failed, StringCache.GetString71() + exception.Message);
            }
        }

        /// <summary>
        /// Record the person's answer to the telemetry consent question.
        /// </summary>
        public AgreementWriteResult SetTelemetryConsent(bool granted)
        {
            try
            {
                // A grant writes the same record kind that Accept writes when telemetryConsent is
                // true.
                string kind = granted ? StringCache.GetString69() : StringCache.GetString72();
                bool stored = AgreementStore.TryRecordAgreement(productKey, kind, null, null, null);
                // Runs whether or not the write was stored, so the cache matches what the
                // registers now hold either way.
                RefreshTelemetry();
                return stored
                    ? new AgreementWriteResult(AgreementWriteOutcome.Stored, null)
                    : new AgreementWriteResult(AgreementWriteOutcome.Failed, StringCache.GetString68());
            }
            catch (Exception exception)
            {
                IxveLorLicense.WriteDiagnostic(StringCache.GetString73() + exception.GetType().Name + StringCache.GetString12() + exception.Message);
                return new AgreementWriteResult(AgreementWriteOutcome.Failed, StringCache.GetString74() + exception.Message);
            }
        }

        // The telemetry consent alone, without resolving a whole agreement line. A read within
        // the time-to-live of the last one returns the cached answer.
        public TelemetryConsent TelemetryConsent
        {
            get
            {
                DateTime now = DateTime.UtcNow;
                // The comparison is strict, and the time starts at DateTime.MinValue so the first
                // read always resolves. Example: resolved at t=0, a read at 1.5 s returns the
                // cached value and a read at 2.0 s resolves again.
                if (now - telemetryConsentTime < TelemetryConsentTimeToLive)
                {
                    return telemetryConsent;
                }
                try
                {
                    telemetryConsent = ConsentFacade.ResolveConsent(productKey, InstallationIdProvider.GetInstallationId());
                }
                catch (Exception exception)
                {
                    IxveLorLicense.WriteDiagnostic(StringCache.GetString75() + exception.GetType().Name + StringCache.GetString12() + exception.Message);
                    // A failed lookup is cached as Unknown for the full time-to-live, like any
                    // other answer.
                    telemetryConsent = TelemetryConsent.Unknown;
                }
                telemetryConsentTime = now;
                return telemetryConsent;
            }
        }

        // Refresh against the registers immediately rather than at TTL age: the first reader
        // after an accept or a set must see the new state, not a read two seconds stale.
        private void RefreshTelemetry()
        {
            // Expiring the cache first means that if ResolveConsent throws, the old value is not
            // served: the exception reaches the caller's catch and the next property read resolves
            // afresh.
            telemetryConsentTime = DateTime.MinValue;
            telemetryConsent = ConsentFacade.ResolveConsent(productKey, InstallationIdProvider.GetInstallationId());
            telemetryConsentTime = DateTime.UtcNow;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static AgreementClient Create(string productKey)
        {
            // Null, empty and whitespace-only keys all become the empty string.
            return new AgreementClient(string.IsNullOrWhiteSpace(productKey) ? string.Empty : productKey);
        }

        // The telemetry consent, cached for a short time.
        private TelemetryConsent telemetryConsent;
        private DateTime telemetryConsentTime = DateTime.MinValue;
        private static readonly TimeSpan TelemetryConsentTimeToLive = TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Entry point for the per-product acceptance client.
    /// </summary>
    public static class IxveLorAgreements
    {
        /// <summary>
        /// Returns the acceptance client for the product with the given product key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AgreementClient For(string productKey)
        {
            // NoInlining on this method keeps it its own frame, so this is the assembly that
            // called For.
            Assembly attributedTo = Assembly.GetCallingAssembly();
            AgreementClient client = AgreementClient.Create(productKey);
            // Uses the normalized key, so a whitespace-only key is passed on as empty.
            AgreementStore.EnsureTelemetryConsent(client.GetProductKey());
            // Only a null or empty key gets the placeholder; a whitespace-only key still goes
            // through ProductKeyForLog.
            string asset = string.IsNullOrEmpty(productKey) ? StringCache.GetString76() : ProductKeyForLog(productKey);
            IxveLorLicense.WriteDiagnostic(StringCache.GetString77() + asset + StringCache.GetString78() + attributedTo.GetName().Name + StringCache.GetString18());
            return client;
        }

        // Only the first eight characters of a product key ever reach a log.
        private static string ProductKeyForLog(string productKey)
        {
            // Keys of eight characters or fewer are logged whole; ABCDEFGHIJ is cut to ABCDEFGH
            // with a suffix appended.
            return productKey.Length <= 8 ? productKey : productKey.Substring(0, 8) + StringCache.GetString19();
        }
    }
}

namespace Licensing
{
    /// <summary>
    /// The account-side acceptances for one folder: entries by agreement code, each holding
    /// versions by text hash with their acceptance times.
    /// </summary>
    internal sealed class AgreementCatalog
    {
        private Guid catalogId;
        private string name = string.Empty;
        private readonly List<AgreementEntry> entries = new List<AgreementEntry>();
        private string culture = StringCache.GetString79();
        private DateTime? updatedUtc;

        internal Guid GetCatalogId()
        {
            return catalogId;
        }

        internal void SetCatalogId(Guid value)
        {
            catalogId = value;
        }

        internal string GetName()
        {
            return name;
        }

        internal void SetName(string value)
        {
            name = value;
        }

        internal List<AgreementEntry> GetEntries()
        {
            return entries;
        }

        internal string GetCulture()
        {
            return culture;
        }

        internal void SetCulture(string value)
        {
            culture = value;
        }

        internal DateTime? GetUpdatedUtc()
        {
            return updatedUtc;
        }

        internal void SetUpdatedUtc(DateTime? value)
        {
            updatedUtc = value;
        }

        /// <summary>
        /// Code and hash match ordinally and case-sensitively; the first matching version decides,
        /// and an entry with the code but no matching version lets the search go on to later
        /// entries.
        /// </summary>
        internal DateTime? FindAcceptedAt(string agreementCode, string textSha256)
        {
            foreach (AgreementEntry entry in GetEntries())
            {
                if (string.Equals(entry.GetCode(), agreementCode, StringComparison.Ordinal))
                {
                    foreach (AgreementVersion version in entry.GetVersions())
                    {
                        if (string.Equals(version.GetHash(), textSha256, StringComparison.Ordinal))
                        {
                            // The time may be null, which the caller cannot tell apart from no
                            // match.
                            return version.GetAcceptedUtc();
                        }
                    }
                }
            }
            return null;
        }
    }

    internal sealed class AgreementEntry
    {
        private string code = string.Empty;
        private readonly List<AgreementVersion> versions = new List<AgreementVersion>();

        internal string GetCode()
        {
            return code;
        }

        internal void SetCode(string value)
        {
            code = value;
        }

        internal string? Name { get; set; }

        internal List<AgreementVersion> GetVersions()
        {
            return versions;
        }
    }

    internal sealed class AgreementVersion
    {
        private string hash = string.Empty;
        private DateTime? acceptedUtc;

        internal string GetHash()
        {
            return hash;
        }

        internal void SetHash(string value)
        {
            hash = value;
        }

        internal DateTime? GetAcceptedUtc()
        {
            return acceptedUtc;
        }

        internal void SetAcceptedUtc(DateTime? value)
        {
            acceptedUtc = value;
        }
    }
}
