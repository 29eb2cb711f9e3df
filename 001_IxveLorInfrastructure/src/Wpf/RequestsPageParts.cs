namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Какие части страницы заявок показывать и что грузить следующим: входящие заявки видны
/// только тому, кто управляет местами; свои заявки видны всегда.
/// </summary>
public static class RequestsPageParts
{
    public readonly record struct Parts(bool ShowIncoming, bool ShowMine);

    public readonly record struct Step(bool ShowIncoming, bool LoadIncoming, bool IncomingLoaded);

    /// <summary>
    /// The user's own requests are always shown; incoming ones only with seat management rights.
    /// </summary>
    public static Parts For(bool canManageSeats) => new(canManageSeats, true);

    /// <summary>
    /// Входящие грузятся один раз и только тогда, когда их можно показывать.
    /// </summary>
    public static Step Next(bool canManageSeats, bool incomingLoaded)
    {
        // Without rights the loaded flag is reset to false, so regaining rights later triggers a
        // fresh load.
        if (!canManageSeats)
        {
            return new Step(false, false, false);
        }

        // Loads only when not yet loaded and always reports loaded afterwards, so repeated calls
        // load once.
        return new Step(true, !incomingLoaded, true);
    }
}
