/*
 * Two-factor authentication state, with Unknown as the zero default.
 */
namespace Syberio.Commands.User.Pages;

public enum TwoFactorState
{
    Unknown,
    Disabled,
    Enabled,
}
