namespace IxveLor.Infrastructure.Diagnostics
{
    using IxveLor.Contracts;
    using IxveLor.Infrastructure.Configuration;
    using IxveLor.Infrastructure.ApiClient;
    using IxveLor.Infrastructure.Licensing;
    using IxveLor.Infrastructure.Logging;
    using IxveLor.Infrastructure.Security;
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// Reads the environment a signal is about to be submitted from, so the
    /// reporting UI collects nothing itself.
    /// </summary>
    /// <remarks>
    /// Most members are live reads, not a snapshot taken at construction: the
    /// ApiBaseUrl we show is read through at the moment of use so a saved
    /// reconfiguration is reflected without a restart. Host facts and the
    /// signature check are resolved once and cached.
    /// </remarks>
    public sealed class SignalContext : ISignalContext
    {
        /// <summary>
        /// The hash and its resolved flag are written together; the flag is published last so a
        /// reader that sees it set also sees the hash.
        /// </summary>
        private string? cachedMachineIdHash;
        private bool machineIdHashResolved;
        private readonly Lazy<HostFacts> hostFacts;
        private readonly Lazy<bool> isUnsignedBuild;
        private readonly Func<MachineFingerprint> machineFingerprintFactory;
        /// <summary>
        /// Takes the executable path and may return null; a null result reads as signed.
        /// </summary>
        private readonly Func<string, AuthenticodeVerificationResult?> signatureProbe;
        private readonly string? panelBuildValue;

        /// <summary>
        /// The parameterless path builds a fresh fingerprint with no logger on each resolve; the
        /// internal overloads let a test supply its own factory and probe.
        /// </summary>
        public SignalContext() : this(static () => new MachineFingerprint((ILogger?)null))
        {
        }

        internal SignalContext(Func<MachineFingerprint> machineFingerprintFactory)
            : this(machineFingerprintFactory, signatureProbe: null)
        {
        }

        internal SignalContext(
            Func<MachineFingerprint> machineFingerprintFactory,
            Func<string, AuthenticodeVerificationResult?>? signatureProbe)
        {
            ArgumentNullException.ThrowIfNull(machineFingerprintFactory);
            this.machineFingerprintFactory = machineFingerprintFactory;
            // When no probe is given, the platform Authenticode check runs against the real
            // binary.
            this.signatureProbe = signatureProbe ?? AuthenticodeVerifier.VerifyPlatformBinary;
            // Both lazies use the default thread-safe mode, so host facts and the signature check
            // run at most once per instance even under concurrent reads.
            this.hostFacts = new Lazy<HostFacts>(ResolveHostFacts);
            this.isUnsignedBuild = new Lazy<bool>(DetectUnsignedBuild);

            // The panel's own build, read from the entry assembly's version.
            this.panelBuildValue = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
                .GetName().Version?.ToString();
        }

        /// <summary>
        /// The client app label shared by every context, or null when the
        /// running build never set one.
        /// </summary>
        internal static string? ClientAppValue { get; private set; }

        /// <summary>
        /// The panel's own build: the host executable's <c>AssemblyVersion</c>,
        /// null when it cannot be read.
        /// </summary>
        public string? PanelBuild => this.panelBuildValue;

        /// <summary>
        /// Whether the running panel build is unsigned. Always false inside a
        /// host application. Lazy and cached, so the check runs once per
        /// process. Never throws: a probe fault reads as signed.
        /// </summary>
        public bool IsUnsignedBuild => this.isUnsignedBuild.Value;

        /// <summary>
        /// Stable, non-reversible identifier that groups submissions from the
        /// same machine without revealing the machine itself. Null when the
        /// read behind it fails.
        /// </summary>
        public string? MachineIdHash
        {
            get
            {
                // Volatile pairs with the publish below: a racing submit never
                // reads a half-published value. Worst case is a double read.
                if (Volatile.Read(ref this.machineIdHashResolved))
                {
                    return this.cachedMachineIdHash;
                }

                string? resolved = this.ResolveMachineIdHash(out bool transient);
                if (!transient)
                {
                    this.cachedMachineIdHash = resolved;
                    Volatile.Write(ref this.machineIdHashResolved, true);
                }

                // A transient read fault resolves per-submission and is NEVER
                // cached, so one torn first report does not collapse into the
                // all-null group forever.
                return resolved;
            }
        }

        /// <summary>
        /// The product label; the running build never sets one, so the
        /// envelope omits it.
        /// </summary>
        public string? ProductKey => null;

        /// <summary>
        /// The host application the panel runs inside, resolved ONCE from the
        /// running host and cached. Null when no host resolved (the
        /// standalone desktop panel).
        /// </summary>
        public string? HostApp => this.hostFacts.Value.HostApp;

        /// <summary>
        /// The host application's own build or version. Null under the standalone
        /// desktop panel.
        /// </summary>
        public string? HostVersion => this.hostFacts.Value.HostVersion;

        /// <summary>
        /// The host's release-coupling code, a STRING (never coerced to int).
        /// Null under the standalone desktop panel.
        /// </summary>
        public string? HostReleaseCode => this.hostFacts.Value.HostReleaseCode;

        // Each read is null-safe: a reporting path must never fail to reach
        // the user just because one diagnostic would not resolve.
        /// <summary>
        /// The OS line (RuntimeInformation.OSDescription).
        /// </summary>
        public string? Os => SafeRead(static () => RuntimeInformation.OSDescription);

        /// <summary>
        /// The .NET runtime line (RuntimeInformation.FrameworkDescription).
        /// </summary>
        public string? DotNetVersion => SafeRead(static () => RuntimeInformation.FrameworkDescription);

        /// <summary>
        /// The UI culture name.
        /// </summary>
        public string? Locale => SafeRead(static () => System.Globalization.CultureInfo.CurrentUICulture.Name);

        /// <summary>
        /// Every context shares one static label, so SetClientApp affects every instance; it stays
        /// null until SetClientApp is called.
        /// </summary>
        public string ClientApp => ClientAppValue;

        internal static void SetClientApp(string? value)
        {
            ClientAppValue = value;
        }

        /// <summary>
        /// Whether the client is currently online, per the connectivity
        /// monitor. Read live at the moment a report is built, never cached,
        /// since the network state can change mid-session.
        /// </summary>
        public bool IsOnline
        {
            get
            {
                try
                {
                    // Compared against Online only, so any other connectivity state counts as not
                    // online.
                    return ConnectivityMonitor.Instance.State == ConnectivityState.Online;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A failed read counts as not online.
                    return false;
                }
            }
        }

        public string? ApiHost => SafeRead(static () =>
        {
            // Read through the configuration at call time, so a saved base URL change shows on the
            // next report.
            if (!Uri.TryCreate(ConfigurationManager.Instance.Configuration.ApiBaseUrl, UriKind.Absolute, out Uri? uri))
            {
                return null;
            }

            return uri.Host;
        });

        private string? ResolveMachineIdHash(out bool transient)
        {
            transient = false;

            try
            {
                // A new fingerprint is built per resolve attempt, so a transient retry does not
                // reuse a failed instance.
                var machine = this.machineFingerprintFactory();
                return machine.Generate();
            }
            catch (MachineFingerprintException ex) when (ex.IsTransient)
            {
                // A transient read fault retries per submission.
                transient = true;
                // A null hash here is not cached, unlike a null from a permanent failure below,
                // which is cached for the process.
                return null;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Absence is non-fatal.
                return null;
            }
        }

        /// <summary>
        /// Decides whether the running binary carries an untrusted signature.
        /// Fails open: any probe fault reads as signed. OOM rethrows.
        /// </summary>
        private bool DetectUnsignedBuild()
        {
            // Inside a host application the flag never applies.
            if (RunningHost.Current != null)
            {
                // A host application is running, so the signature of its executable says nothing
                // about the panel build.
                return false;
            }

            // A missing binary reads as signed (fail open); only a result that
            // says the binary's root is untrusted flags the build.
            try
            {
                string? path = Environment.ProcessPath;
                // A single-file or hosted process can report no path; that case is treated as
                // signed rather than probed.
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                {
                    return false;
                }

                AuthenticodeVerificationResult? result = this.signatureProbe(path);
                // Only a self-signed root flags the build; any other validation failure, or a
                // valid result, reads as signed.
                return result is { IsValid: false, Failure: AuthenticodeFailure.SelfSignedRoot };
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs once through the lazy; a host that appears after the first read is not picked up.
        /// </summary>
        private static HostFacts ResolveHostFacts()
        {
            // No running host means the standalone desktop panel: all facts null.
            RunningHost.Facts? facts = RunningHost.Current;
            if (facts != null)
            {
                return new HostFacts(facts.App, facts.Version, facts.ReleaseCode);
            }

            // The default struct has all three facts null, matching the standalone panel.
            return default;
        }

        /// <summary>
        /// Runs a diagnostic read and returns null instead of throwing. Shared
        /// so every context member can stay a one-line property.
        /// </summary>
        private static string? SafeRead(Func<string?> read)
        {
            try
            {
                // Only the read's own exception is swallowed; an OutOfMemoryException still
                // propagates so a failing process is not masked.
                return read();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return null;
            }
        }

        /// <summary>
        /// Kept as a read-only struct so the cached facts cannot change after the lazy resolves
        /// them.
        /// </summary>
        private readonly struct HostFacts
        {
            public HostFacts(string? hostApp, string? hostVersion, string? hostReleaseCode)
            {
                this.HostApp = hostApp;
                this.HostVersion = hostVersion;
                this.HostReleaseCode = hostReleaseCode;
            }

            public string? HostApp { get; }

            public string? HostVersion { get; }

            public string? HostReleaseCode { get; }
        }
    }
}
