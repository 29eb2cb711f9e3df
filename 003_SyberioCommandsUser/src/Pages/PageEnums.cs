/*
 * Declares page-state enums for install basis, catalog presence, reviews, update state, plan
 * loading, support bundles, trials and two-factor status.
 */
namespace Syberio.Commands.User.Pages;

/// <summary>
/// Unknown is zero, so an unset value reads as Unknown, not NotInstalled.
/// </summary>
public enum InstallBasis { Unknown, NotInstalled, FoundOnDisk, ServerRecord, ServerRecordAndDisk, StaleServerRecord }

public enum InstalledCatalogPresence { None, RemovedFromCatalog, BlockedByModeration }

public enum MyReviewState { Unknown, Visible, Hidden, Pending, RemovedByModerator }

public enum PanelUpdateState { Unknown, UpToDate, Available, ChannelEmpty }

public enum ProductDetailPlansLoad { NotLoaded, Succeeded, Failed }

public enum SupportBundleAttachOutcome { Unknown, Attached, NotUploaded, StoredButNotLinked, ContentTypeRejected }

public enum TrialResetUiOutcome { Success, NotAvailable, TrialNotFound, Error }

/// <summary>
/// NotStarted is the zero member and therefore the default.
/// </summary>
public enum TrialUiState { NotStarted, Active, Expired }

public enum TwoFactorState { Unknown, Disabled, Enabled }
