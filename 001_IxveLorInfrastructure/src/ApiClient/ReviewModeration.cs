namespace IxveLor.Infrastructure.ApiClient;

public enum ReviewModerationAction
{
    /// <summary>
    /// These are actions on a review itself; report actions follow below.
    /// </summary>
    Approve,
    Hide,
    Delete,
    Restore,
}

public enum ReviewReportAction
{
    Resolve,
    Dismiss,
    ResolveAndHideReview,
    ResolveAndDeleteReview,
}

/// <summary>
/// Unspecified is the default, so an unchosen reason never reads as a real one.
/// </summary>
public enum ReviewViolation
{
    Unspecified,
    Spam,
    Inappropriate,
    FakeReview,
    Harassment,
    Other,
}
