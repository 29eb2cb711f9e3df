using System.Globalization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Карточка «Студий» главной: число неактивных студий и подпись «из N всего, M активных».
/// </summary>
public sealed record AdminStudiosCard(string Value, string Caption);

/// <summary>Сборка карточки «Студий» из сводки лобби; <c>null</c> — сводка не пришла.</summary>
public static class AdminStudiosCardView
{
    public static AdminStudiosCard? From(StudiosSummary? summary, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);
        // A missing summary yields no card at all instead of zeros.
        if (summary == null)
            return null;

        return new AdminStudiosCard(
            Value: summary.InactiveStudios.ToString(CultureInfo.CurrentCulture),
            Caption: string.Format(CultureInfo.CurrentCulture, loc("AdminStudios_TotalFmt"),
                summary.TotalStudios, summary.ActiveStudios));
    }
}
