/*
 * Availability and result enums for incident notices; both default to Unknown.
 */
namespace IxveLor.Infrastructure.ApiClient;

public enum IncidentNoticeAvailability
{
    Unknown,
    Available,
    NoStudio,
    TooManyStudios,
}

public enum IncidentNoticeKind
{
    Unknown,
    Sent,
    NotFound,
    NoStudio,
    TooManyStudios,
    AlreadyNotified,
}
