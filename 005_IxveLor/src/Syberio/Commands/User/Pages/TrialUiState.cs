namespace Syberio.Commands.User.Pages;

/// <summary>Lifecycle state of plugin trial.</summary>
public enum TrialUiState { NotStarted, Active, Expired }
