using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Правила состояния «В архиве» у списка выпусков разработчика: видимость и пара
/// действий archive/unarchive.
/// </summary>
public static partial class ReleaseArchive
{
    private const string StatusPublished = "Published";

    /// <summary>
    /// Drafts and in-review statuses are absent, so such releases can never be archived.
    /// </summary>
    private static readonly string[] ArchivableStatuses = { StatusPublished, "Withdrawn", "Rejected" };

    /// <summary>Архивируют выпуск, который больше не распространяется: опубликованный, отозванный, отклонённый.</summary>
    public static bool CanArchive(DeveloperReleaseListItem release)
        => !IsArchived(release) && ArchivableStatuses.Contains(release.Status, StringComparer.OrdinalIgnoreCase);

    /// <summary>Из архива возвращают только архивированный выпуск.</summary>
    public static bool CanUnarchive(DeveloperReleaseListItem release) => IsArchived(release);

    /// <summary>
    /// Список без архивных скрывает архивированные выпуски, архив — показывает все.
    /// </summary>
    public static IReadOnlyList<T> Visible<T>(IEnumerable<T> releases, bool showArchived)
        where T : DeveloperReleaseListItem
    {
        ArgumentNullException.ThrowIfNull(releases);
        return showArchived ? releases.ToList() : releases.Where(r => !IsArchived(r)).ToList();
    }

    /// <summary>
    /// Последний опубликованный выпуск по дате публикации (без неё — по дате создания).
    /// </summary>
    public static T? LastPublished<T>(IEnumerable<T>? releases)
        where T : DeveloperReleaseListItem
    {
        if (releases is null)
        {
            return null;
        }

        return releases
            .Where(r => string.Equals(r.Status, StatusPublished, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.PublishedAt ?? r.CreatedAt)
            .FirstOrDefault();
    }
}
