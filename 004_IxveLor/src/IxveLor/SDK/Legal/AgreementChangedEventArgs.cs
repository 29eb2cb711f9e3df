namespace IxveLor.SDK.Legal
{
    /// <summary>
    /// The delivery payload for a change in a person's acceptance record.
    /// </summary>
    public sealed class AgreementChangedEventArgs
    {
        internal AgreementChangedEventArgs(AgreementChangeKind kind)
        {
            // Carries only the kind of change; handlers read the new state through the client.
            Kind = kind;
        }

        public AgreementChangeKind Kind { get; }
    }
}
