/*
 * Device ownership, unbind availability and binding action enums; Unknown and None are the
 * defaults.
 */
namespace Syberio.Commands.User
{
    public enum DeviceOwnership { Unknown, Own, Member }
    public enum DeviceUnbind   { Unknown, Allowed, CooldownActive, NotAllowed }
    public enum DeviceBindingAction { None, Unbind, WaitUntil, OwnerOnly }
}
