using System;

namespace IxveLor.SDK.Legal
{
    /// <summary>
    /// The resolved acceptance state of one agreement at one version.
    /// </summary>
    public sealed class AgreementState
    {
        /// <summary>
        /// Built only inside the SDK; callers read the state and never construct it.
        /// </summary>
        internal AgreementState(AgreementAcceptance acceptance, DateTime? acceptedAtUtc, TelemetryConsent telemetry, AgreementStateSource source, bool hasPendingUpload)
        {
            Acceptance = acceptance;
            AcceptedAtUtc = acceptedAtUtc;
            Telemetry = telemetry;
            Source = source;
            HasPendingUpload = hasPendingUpload;
        }

        public AgreementAcceptance Acceptance { get; }

        /// <summary>
        /// When the acceptance was made. Null when no acceptance covers the given text or its
        /// time is not known.
        /// </summary>
        public DateTime? AcceptedAtUtc { get; }

        public TelemetryConsent Telemetry { get; }

        public AgreementStateSource Source { get; }

        /// <summary>
        /// True when the consent store holds records, which Resolve passes through as a pending
        /// upload.
        /// </summary>
        public bool HasPendingUpload { get; }
    }

    /// <summary>
    /// The outcome of <see cref="AgreementClient.Accept"/> and
    /// <see cref="AgreementClient.SetTelemetryConsent"/>.
    /// </summary>
    public sealed class AgreementWriteResult
    {
        internal AgreementWriteResult(AgreementWriteOutcome outcome, string message)
        {
            Outcome = outcome;
            Message = message;
        }

        public AgreementWriteOutcome Outcome { get; }

        /// <summary>
        /// Null when the outcome is Stored; otherwise a short reason, sometimes followed by the
        /// exception message.
        /// </summary>
        public string Message { get; }
    }
}
