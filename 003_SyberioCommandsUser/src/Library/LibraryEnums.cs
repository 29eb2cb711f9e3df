/*
 * Declares enums for library filtering, batch operations and license modes.
 */
namespace Syberio.Commands.User.Library;

public enum LibraryFilter { All, Installed, Updates, NotInstalled }

/// <summary>
/// Unknown is first, so default(LibraryBatchMode) is Unknown.
/// </summary>
public enum LibraryBatchMode { Unknown, NotInstalled, BringLicensedUpToDate, ReinstallInstalled }

public enum LibraryBatchStep { Install, Update, Reinstall, AlreadyCurrent }

public enum LicenseModeKind { Unknown, User, Machine, Concurrent }
