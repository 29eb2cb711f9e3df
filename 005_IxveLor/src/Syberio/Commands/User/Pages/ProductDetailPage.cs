/*
 * Defines product detail enums: how an install was established, whether an installed item left the
 * catalog, the plans load outcome, and the user's review state.
 */
using IxveLor.Infrastructure.Api.Models;

namespace Syberio.Commands.User.Pages;

public enum InstallBasis
{
    Unknown,
    NotInstalled,
    FoundOnDisk,
    ServerRecord,
    ServerRecordAndDisk,
    StaleServerRecord
}

public enum InstalledCatalogPresence
{
    None,
    RemovedFromCatalog,
    BlockedByModeration
}

public enum ProductDetailPlansLoad
{
    NotLoaded,
    Succeeded,
    Failed
}

public enum MyReviewState
{
    Unknown,
    Visible,
    Hidden,
    Pending,
    RemovedByModerator
}
