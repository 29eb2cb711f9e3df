/*
 * Lists four team tabs; Members is zero, so it is the default.
 */
namespace Syberio.Commands.User;

public enum TeamTab
{
    Members,
    Seats,
    Requests,
    Invitations,
}
