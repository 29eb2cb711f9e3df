/*
 * Lists the team page tabs, with Members as the default value.
 */
namespace Syberio.Commands.User
{
    public enum TeamTab
    {
        Members,
        Seats,
        Requests,
        Invitations,
    }
}
