using System;
using System.Collections.Generic;
using System.Linq;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Текст предупреждения над плиткой и признак показа кнопки удаления. Процедура только НАХОДИТ и
/// ПРЕДЛАГАЕТ; удалить — решение пользователя.
/// </summary>
public sealed record StaleBundleBannerView(string Text, bool ShowRemoveButton);

/// <summary>
/// Решение предупреждения целиком.
/// </summary>
/// <remarks>
/// Находки разбираются по типам, а не только количеством: копии продукта и копии вне панели
/// получают каждая свою строку.
/// </remarks>
public static class StaleBundleBannerPresenter
{
    private static LocalizationService Loc => LocalizationService.Instance;

    /// <returns>
    /// <c>null</c> — находок нет совсем и памяти о найденном нет: панели нечего показывать.
    /// </returns>
    public static StaleBundleBannerView? Present(
        IReadOnlyList<StaleBundleInfo> found,
        bool unknownKeySeenRecently)
    {
        ArgumentNullException.ThrowIfNull(found);

        if (found.Count == 0)
        {
            // A key seen earlier with nothing found now gives a hint with no remove button, since
            // there is nothing to remove.
            return unknownKeySeenRecently ? new StaleBundleBannerView(Loc["Home_StaleBundlesUnknownKeyHint"], false) : null;
        }

        var lines = new List<string>();
        int copies = found.Count(b => b.Kind == StaleBundleKind.ProductCopy);
        if (copies > 0)
        {
            // Copies and off-panel copies each get their own line; when both exist the text has
            // two lines.
            lines.Add(string.Format(Loc["Home_StaleBundlesBannerFmt"], copies));
        }

        int offPanel = found.Count(b => b.Kind == StaleBundleKind.OffPanelCopy);
        if (offPanel > 0)
        {
            lines.Add(string.Format(Loc["Home_StaleBundlesOffPanelFmt"], offPanel));
        }

        // Находки других типов не обязаны молчать: для них — общая формулировка.
        if (lines.Count == 0)
        {
            // Here found.Count only contains findings of other kinds, because the two known kinds
            // would already have added lines.
            lines.Add(string.Format(Loc["Home_StaleBundlesBannerFmt"], found.Count));
        }

        return new StaleBundleBannerView(string.Join("\n", lines), ShowRemoveButton: true);
    }

    /// <summary>
    /// Действие помечается ВЫПОЛНЕННЫМ только если реально удалось что-то снять.
    /// </summary>
    public static bool ShouldMarkResolved(IEnumerable<bool> removalOutcomes)
    {
        ArgumentNullException.ThrowIfNull(removalOutcomes);
        // An empty sequence, or one where every removal failed, leaves the item unresolved.
        return removalOutcomes.Any(success => success);
    }
}
