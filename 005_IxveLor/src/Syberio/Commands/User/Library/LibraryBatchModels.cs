/*
 * Defines library batch modes and batch step kinds; Unknown and Install are their defaults.
 */
using Syberio.Commands.User.Pages;

namespace Syberio.Commands.User.Library;

public enum LibraryBatchMode
{
    Unknown,
    NotInstalled,
    BringLicensedUpToDate,
    ReinstallInstalled
}

public enum LibraryBatchStep { Install, Update, Reinstall, AlreadyCurrent }
