namespace Syberio.Commands.User.Library;

/// <summary>
/// One card selected for a bulk operation, along with the step chosen for it.
/// </summary>
public sealed record LibraryBatchTarget(LibraryRow Row, LibraryBatchStep Step);
