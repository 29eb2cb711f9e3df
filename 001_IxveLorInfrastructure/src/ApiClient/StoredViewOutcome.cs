/*
 * Outcomes of loading a stored view; Unknown is the default.
 */
namespace IxveLor.Infrastructure.ApiClient;

public enum StoredViewOutcome
{
    Unknown,
    Loaded,
    Missing,
    Disabled,
    SchemaDiscarded,
    Unreadable,
}
