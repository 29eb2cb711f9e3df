namespace Syberio.Commands.User;

/// <summary>
/// The license details dialog's two unbind rules, as reasons. The constants are the unbind
/// reasons the server reports and the dialog reads back ("Allowed", "CooldownActive") — kept
/// in step with that wire contract.
/// </summary>
public static class LicenseDetailsRules
{
    /// <summary>
    /// These strings are compared with the server's reason exactly, case included; any other value
    /// hides the button.
    /// </summary>
    public const string UnbindAllowed = "Allowed";
    public const string UnbindCooldownActive = "CooldownActive";

    /// <summary>
    /// The unbind button is visible when the server allows the unbind or reports a cooldown;
    /// any other reason hides it. Before the server has answered, it follows whether the user
    /// can manage seats.
    /// </summary>
    public static bool UnbindButtonShown(string? serverUnbind, bool canManageSeats) => serverUnbind switch
    {
        UnbindAllowed => true,
        UnbindCooldownActive => true,
        null => canManageSeats,
        _ => false,
    };

    /// <summary>
    /// Enabled when the server allows the unbind; before the server has answered, it follows
    /// whether the user can manage seats.
    /// </summary>
    public static bool UnbindButtonEnabled(string? serverUnbind, bool canManageSeats) => serverUnbind switch
    {
        UnbindAllowed => true,
        null => canManageSeats,
        _ => false,
    };

    /// <summary>
    /// The note shows only for a cooldown, which pairs with a button that is shown but disabled.
    /// </summary>
    public static bool UnbindCooldownNoteShown(string? serverUnbind) => serverUnbind == UnbindCooldownActive;
}
