using IxveLor.Infrastructure.Configuration;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Связь пунктов выпадающего списка канала обновлений с проводными именами
/// <see cref="UpdateChannel"/> (имя в нижнем регистре).
/// </summary>
public static class UpdateChannelSelection
{
    public const int StableIndex = 0;
    public const int BetaIndex = 1;

    /// <summary>
    /// Пункт не выбран.
    /// </summary>
    public const int NoSelection = -1;

    /// <summary>
    /// Индекс пункта выпадающего списка канала → проводное имя для
    /// <c>UpdateSettings.Channel</c>. Индекс вне списка (в том числе
    /// <see cref="NoSelection"/>) — null.
    /// </summary>
    public static string? FromSelection(int selectedIndex) => selectedIndex switch
    {
        StableIndex => WireName(UpdateChannel.Stable),
        BetaIndex => WireName(UpdateChannel.Beta),
        _ => null,
    };

    /// <summary>
    /// Сохранить выбор пункта как <c>UpdateSettings.Channel</c> проводным
    /// именем. Пункт вне списка — <c>false</c> без записи.
    /// </summary>
    public static bool Apply(int selectedIndex)
    {
        // An index outside the list writes nothing and returns false.
        var wireName = FromSelection(selectedIndex);
        if (wireName is null)
            return false;

        // Only the channel field is changed through the settings storage update.
        return UpdateSettingsStorage.Update(settings => settings.Channel = wireName, true);
    }

    /// <summary>
    /// Проводное имя в сохранённых настройках → пункт списка.
    /// Пустое или неизвестное имя — <see cref="NoSelection"/>.
    /// </summary>
    public static int ToSelection(string? storedChannel)
    {
        if (string.IsNullOrWhiteSpace(storedChannel))
            return NoSelection;

        // Ordinal comparison means "Stable" or "BETA" map to no selection, so stored names must
        // stay lowercase.
        if (string.Equals(storedChannel, "stable", StringComparison.Ordinal))
            return StableIndex;
        if (string.Equals(storedChannel, "beta", StringComparison.Ordinal))
            return BetaIndex;

        return NoSelection;
    }

    // Явное соответствие: проводное имя не выводится из имени члена перечисления
    private static string WireName(UpdateChannel choice) => choice switch
    {
        UpdateChannel.Stable => "stable",
        UpdateChannel.Beta => "beta",
        _ => throw new ArgumentOutOfRangeException(
            nameof(choice),
            choice,
            "Каналу выбора нет проводного имени — см. UpdateChannelBridgeTests (LGC-799)."),
    };
}
