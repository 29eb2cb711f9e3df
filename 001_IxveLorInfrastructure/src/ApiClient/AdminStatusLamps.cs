using System.Globalization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Строка-лампочка главной: подпись и тон точки; резолв кисти по ключу — <see cref="AdminStatusLamps.BrushKey"/>.</summary>
public sealed record AdminLamp(string Text, ApiTile.Level Level);

/// <summary>
/// Лампочки Api и Incidents под карточками главной: цвет — тот же сведённый тон, что у карточек
/// статуса в мониторинге (<see cref="ApiTile.Compose"/>): серый — нет данных, зелёный — «жив», оранжевый/красный — гаснут.
/// </summary>
public static class AdminStatusLamps
{
    private const string IncidentsKey = "Incidents";

    /// <param name="status">Ответ статус-эндпоинта; <c>null</c> (не пришёл) — «Нет данных».</param>
    public static AdminLamp Api(SystemStatus? status, Func<string, string> loc, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // A missing response shows the grey no-data lamp rather than an error.
        if (status == null)
        {
            return new AdminLamp(loc("AdminLamp_ApiNoData"), ApiTile.Level.Unknown);
        }

        var level = ApiTile.Compose(status, loc, utcNow).AvailabilityLevel;
        // Warning and Critical share one "failing" label but keep their own tone for the dot
        // colour.
        return level switch
        {
            ApiTile.Level.Ok => new AdminLamp(loc("AdminLamp_ApiOk"), level),
            ApiTile.Level.Warning or ApiTile.Level.Critical => new AdminLamp(loc("AdminLamp_ApiFailing"), level),
            _ => new AdminLamp(loc("AdminLamp_ApiNoData"), ApiTile.Level.Unknown),
        };
    }

    /// <summary>Очередь инцидентов из сведённых карточек; ключ и счёт — те же, что у карточки «Инциденты».</summary>
    public static AdminLamp Incidents(IReadOnlyList<AdminQueueSummary>? queues, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // The key match ignores case so it finds the same queue as the Incidents card.
        var queue = queues?.FirstOrDefault(q => string.Equals(q.Key, IncidentsKey, StringComparison.OrdinalIgnoreCase));
        if (queue == null)
        {
            return new AdminLamp(loc("AdminLamp_IncidentsNoData"), ApiTile.Level.Unknown);
        }

        // Any nonzero incident count is shown as critical; there is no warning tier here.
        return queue.Count == 0
            ? new AdminLamp(loc("AdminLamp_NoIncidents"), ApiTile.Level.Ok)
            : new AdminLamp(string.Format(CultureInfo.CurrentCulture, loc("AdminLamp_IncidentsFmt"), queue.Count), ApiTile.Level.Critical);
    }

    /// <summary>Ключ кисти статусной точки по тону.</summary>
    public static string BrushKey(ApiTile.Level level) => level switch
    {
        ApiTile.Level.Ok => "SuccessGreen",
        ApiTile.Level.Warning => "WarningOrange",
        ApiTile.Level.Critical => "ErrorRed",
        _ => "TextMuted",
    };
}
