using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Каноническая модель каналов обновления — единственный источник каналов для UI.
/// Default = stable.
/// </summary>
public static class UpdateChannels
{
    public const string Stable = "stable";
    public const string Beta = "beta";
    public const string Internal = "internal";
    public const string Default = Stable;

    /// <summary>Отображаемое имя известного канала ("stable" → "Stable"); неизвестное значение
    /// возвращается как есть.</summary>
    public static string ToDisplay(string? channel)
    {
        // Null becomes an empty string; an empty string is returned unchanged.
        if (string.IsNullOrEmpty(channel))
            return channel ?? string.Empty;

        foreach (string known in new[] { Stable, Beta, Internal })
        {
            // Matching ignores case but the result is built from the canonical value, so "BETA"
            // gives "Beta".
            if (string.Equals(known, channel, StringComparison.OrdinalIgnoreCase))
                return char.ToUpperInvariant(known[0]) + known[1..];
        }

        // Unknown channels pass through with their original casing so they are still shown rather
        // than dropped.
        return channel;
    }
}

/// <summary>Пользовательские флаги обновлений.</summary>
public class UpdateSettings
{
    [JsonPropertyName("lastCheckTime")]
    public DateTime? LastCheckTime { get; set; }

    [JsonPropertyName("skippedVersion")]
    public string? SkippedVersion { get; set; }

    // Сохраняет неизвестные поля и выводит их обратно при сохранении.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>Канал обновлений: канонические значения из <see cref="UpdateChannels"/>.</summary>
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = UpdateChannels.Default;

    /// <summary>
    /// Null when no postpones are stored.
    /// </summary>
    [JsonPropertyName("postpones")]
    public Dictionary<string, UpdatePostponeState>? Postpones { get; set; }
}
