namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>What the integrity check shows the participant about the installation.</summary>
/// <param name="TitleKey">Resource key of the title shown to the participant.</param>
/// <param name="OfferRepair">True when the message offers the repair.</param>
/// <param name="ShowToParticipant">False keeps the message silent.</param>
public sealed record InstallationIntegrityMessage(string TitleKey, bool OfferRepair, bool ShowToParticipant);
