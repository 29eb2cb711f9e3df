/*
 * Immutable record identifying a process by id, UTC start time, session and name.
 */
namespace IxveLor.Infrastructure.SdkGateway;

public sealed record ProcessIdentity(
    int Id,
    DateTime StartTimeUtc,
    int SessionId,
    string Name);
