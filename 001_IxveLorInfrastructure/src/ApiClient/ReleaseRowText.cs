/*
 * Builds the detail strings for a developer release row, adding each one only when its condition
 * holds, in a fixed order: archive, SDK, distribution, machines. Status and type comparisons
 * ignore case, and a null release gives an empty list.
 */
using System.Globalization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Состав строки выпуска в списке разработчика: архив, служебная метка выпуска-оболочки SDK
/// и признаки распространения. Вызывающая сторона передаёт готовый локализатор.
/// </summary>
public static class ReleaseRowText
{
    private const string SdkStateRead = "Read";
    private const string StatusPublished = "Published";
    private const string DistributionPluginDll = "PluginDll";

    /// <summary>Только присутствующие признаки, в фиксированном порядке: архив — SDK — дистрибутив — машины.</summary>
    public static IReadOnlyList<string> Details(DeveloperReleaseListItem? release, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);
        if (release is null)
        {
            return Array.Empty<string>();
        }

        var parts = new List<string>(4);

        if (release.ArchivedAt is { } archivedAt)
        {
            // The archive time is converted to local time before it is shown as a short date.
            parts.Add(string.Format(CultureInfo.CurrentCulture, loc("DevProduct_ReleaseArchivedFmt"), archivedAt.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)));
        }

        // The SDK label appears only when the state is "Read" and a version is present.
        if (string.Equals(release.SdkStubState, SdkStateRead, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(release.SdkStubVersion))
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture, loc("DevProduct_ReleaseSdkFmt"), release.SdkStubVersion));
        }

        // The PluginDll distribution type is left out, as is an empty type.
        if (!string.IsNullOrEmpty(release.DistributionType)
            && !string.Equals(release.DistributionType, DistributionPluginDll, StringComparison.OrdinalIgnoreCase))
        {
            parts.Add(DistributionTypeHelper.GetDisplayName(release.DistributionType));
        }

        // A null machine count is never shown. Zero is shown only for a published release, so 0 on
        // a draft adds nothing, while 0 on a Published release adds the count line.
        if (release.Machines is { } count && (count > 0 || string.Equals(release.Status, StatusPublished, StringComparison.OrdinalIgnoreCase)))
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture, loc("DevProduct_ReleaseMachinesFmt"), count));
        }

        return parts;
    }
}
