using IxveLor.Infrastructure.Installation;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Unified display-and-outcome result of a /my library source.</summary>
public sealed record LibrarySourceResult<T>(
    LibrarySourceState State,
    T? Data,
    DateTime? SavedAtUtc,
    MachineRegistrationResult? Registration,
    string? ErrorCode = null);
