namespace IxveLor.Infrastructure.Diagnostics
{
    using IxveLor.Infrastructure.Configuration;
    using System;
    using System.Text.Json.Serialization;

    /// <summary>
    /// The wire shape of a signal. This is a transport contract: its JSON field
    /// names must match what the signal worker (and the admin Signals module)
    /// deserialise. Keep it flat, small and free of nested objects.
    /// </summary>
    public sealed class SignalEnvelope
    {
        /// <summary>
        /// Sentinel for the editions that never carry an SDK module (Core and
        /// Infrastructure). Distinct from <c>null</c> so the worker can tell
        /// "no SDK on this machine" from "the caller forgot to supply it".
        /// </summary>
        public const string SdkVersionNotApplicable = "n/a";

        /// <summary>The SDK version this edition reports: it carries no SDK module.</summary>
        public const string CurrentSdkVersion = SdkVersionNotApplicable;

        /// <summary>The <c>type</c> tokens: a crash, a call that got no answer, any other signal, a user's issue.</summary>
        public const string TypeCrash = "crash";
        public const string TypeNetworkError = "network-error";
        public const string TypeSignal = "signal";
        public const string TypeIssue = "issue";

        /// <summary>
        /// Starts at 1 for every envelope built here; a change to the field set that the worker
        /// must tell apart needs a new number.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        /// <summary>Process-unique id so the worker can dedupe a report the auto-send retried.</summary>
        [JsonPropertyName("reportId")]
        public Guid ReportId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// The report's stable grouping key, computed once by the client.
        /// Empty = not client-computed (a legacy sender).
        /// </summary>
        [JsonPropertyName("fingerprint")]
        public string Fingerprint { get; set; } = string.Empty;

        /// <summary>
        /// Defaults make a bare envelope read as a medium-severity user feedback issue, so a caller
        /// only overrides what differs.
        /// </summary>
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = SignalKinds.UserReport;

        [JsonPropertyName("source")]
        public string Source { get; set; } = SignalSources.UserReport;

        [JsonPropertyName("type")]
        public string Type { get; set; } = TypeIssue;

        /// <summary>
        /// Kind, source, type and severity travel as strings from shared constants; a value outside
        /// those sets still serialises, so the worker sees whatever is assigned.
        /// </summary>
        [JsonPropertyName("severity")]
        public string Severity { get; set; } = SignalSeverities.Medium;

        /// <summary>
        /// A one-line description. For a crash report this is the
        /// exception signature.
        /// </summary>
        [JsonPropertyName("summary")]
        public string Summary { get; set; } = string.Empty;

        /// <summary>
        /// Optional fields stay null rather than empty, so the worker can tell an unsupplied value
        /// from a supplied blank one.
        /// </summary>
        [JsonPropertyName("details")]
        public string? Details { get; set; }

        [JsonPropertyName("route")]
        public string? Route { get; set; }

        /// <summary>
        /// Nullable so a report that never made an HTTP call does not claim status 0.
        /// </summary>
        [JsonPropertyName("statusCode")]
        public int? StatusCode { get; set; }

        /// <summary>The backend ApiException.ErrorCode, when there is one.</summary>
        [JsonPropertyName("errorCode")]
        public string? ErrorCode { get; set; }

        /// <summary>
        /// Carried as plain text to keep the envelope flat; a crash report puts the exception
        /// signature in Summary and the trace here.
        /// </summary>
        [JsonPropertyName("stackTrace")]
        public string? StackTrace { get; set; }

        /// <summary>How many times this signature fired; the auto-send sets it above 1.</summary>
        [JsonPropertyName("occurrences")]
        public int Occurrences { get; set; } = 1;

        /// <summary>
        /// No default, so an unset value serialises as DateTime.MinValue; the producer is expected
        /// to fill it.
        /// </summary>
        [JsonPropertyName("occurredAtUtc")]
        public DateTime OccurredAtUtc { get; set; }

        /// <summary>
        /// When the desktop panel handed the envelope off for delivery.
        /// Nullable: absent on a legacy client.
        /// </summary>
        [JsonPropertyName("clientSentAtUtc")]
        public DateTime? ClientSentAtUtc { get; set; }

        /// <summary>Stable hash of the producing machine's GUID, never the raw GUID.</summary>
        [JsonPropertyName("machineIdHash")]
        public string? MachineIdHash { get; set; }

        /// <summary>Null when no SDK module is in use; surfaces integration issues.</summary>
        [JsonPropertyName("sdkVersion")]
        public string? SdkVersion { get; set; } = CurrentSdkVersion;

        /// <summary>
        /// The panel's own build. Sent by the client as a top-level field.
        /// </summary>
        [JsonPropertyName("panelBuild")]
        public string? PanelBuild { get; set; }

        /// <summary>
        /// Whether the panel build fails the signature gate (a missing or
        /// untrusted Authenticode signature on the installed binary).
        /// Sent by the client as a top-level field.
        /// </summary>
        [JsonPropertyName("isUnsignedBuild")]
        public bool IsUnsignedBuild { get; set; }

        /// <summary>
        /// The product the reporting panel serves. Null while the feedback
        /// identity has not resolved one.
        /// </summary>
        [JsonPropertyName("productId")]
        public Guid? ProductId { get; set; }

        /// <summary>
        /// The plugin build or variant in use. Distinct from
        /// <see cref="PanelBuild"/>: this is the plugin a report is about,
        /// not the host panel it runs inside.
        /// </summary>
        [JsonPropertyName("pluginBuild")]
        public string? PluginBuild { get; set; }

        /// <summary>The host application the panel runs inside (admin triage dimension).</summary>
        [JsonPropertyName("hostApp")]
        public string? HostApp { get; set; }

        /// <summary>The host application's own build or version.</summary>
        [JsonPropertyName("hostVersion")]
        public string? HostVersion { get; set; }

        /// <summary>
        /// The host/app release-coupling code the panel was built against.
        /// A STRING on the wire, never an int.
        /// </summary>
        [JsonPropertyName("hostReleaseCode")]
        public string? HostReleaseCode { get; set; }

        /// <summary>
        /// Os, DotNetVersion and Locale are free-text lines copied from the signal context and may
        /// be null when their read fails.
        /// </summary>
        [JsonPropertyName("os")]
        public string? Os { get; set; }

        /// <summary>
        /// The running .NET runtime, e.g. ".NET 8.0.11". Admin triage
        /// dimension beside <see cref="Os"/>.
        /// </summary>
        [JsonPropertyName("dotNetVersion")]
        public string? DotNetVersion { get; set; }

        [JsonPropertyName("locale")]
        public string? Locale { get; set; }

        /// <summary>
        /// Inverse of the context's IsOnline, which reads a failed connectivity check as offline.
        /// </summary>
        [JsonPropertyName("isOffline")]
        public bool IsOffline { get; set; }

        /// <summary>
        /// A single string rather than an object, which keeps the envelope free of nested JSON; any
        /// structure inside is the producer's own encoding.
        /// </summary>
        [JsonPropertyName("metadata")]
        public string? Metadata { get; set; }

        /// <summary>
        /// The reporting surface (WPF panel, Remote web app).
        /// </summary>
        [JsonPropertyName("clientApp")]
        public string? ClientApp { get; set; }
    }
}
