using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Выбор состава платформ для сохранения: из флажков формы, из строк без флажка и из манифеста пакета.
/// </summary>
/// <remarks>
/// Чистая развилка: потребитель обязан читать возвращаемое значение.
/// Отсутствие в манифесте объявления платформ НЕ повод трогать сохранённое.
/// </remarks>
public static class ReleasePlatformSelection
{
    /// <summary>
    /// Все известные платформы.
    /// </summary>
    public static IReadOnlyList<string> Known => Updates.AutoCadProductNames.Known;

    /// <summary>
    /// Объявленные платформы, для которых в форме нет флажка, — чтобы пересборка формы не стирала их
    /// незаметно для пользователя.
    /// </summary>
    public static IReadOnlyList<string> WithoutCheckbox(IEnumerable<string>? declared) =>
        (declared ?? System.Array.Empty<string>())
            .Where(p => !Checkboxes.Contains(p, StringComparer.OrdinalIgnoreCase))
            .ToList();

    /// <summary>
    /// Сохраняемый состав: отмеченные флажки плюс платформы без флажка, без повторов.
    /// Если не выбрано ничего — AutoCAD по умолчанию.
    /// </summary>
    public static IReadOnlyList<string> ToSave(
        IEnumerable<string> checkedPlatforms,
        IEnumerable<string> withoutCheckbox)
    {
        System.ArgumentNullException.ThrowIfNull(checkedPlatforms);
        System.ArgumentNullException.ThrowIfNull(withoutCheckbox);
        var chosen = checkedPlatforms.ToList();
        foreach (string key in withoutCheckbox)
        {
            if (!chosen.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                chosen.Add(key);
            }
        }

        if (chosen.Count == 0)
        {
            // Saving an empty list is never allowed; with nothing chosen the result falls back to
            // ["AutoCAD"].
            chosen.Add("AutoCAD");
        }

        return chosen;
    }

    /// <summary>
    /// Состав, который НАДО сохранить из манифеста, — <c>null</c>, если сохранять нечего.
    /// </summary>
    /// <param name="manifestPlatforms">Платформы манифеста; <c>null</c> — их нет вовсе.</param>
    /// <param name="formPlatforms">
    /// Что окно хранит сейчас. Пустой список и один <c>AutoCAD</c> читаются как состав по умолчанию,
    /// который манифест может заменить.
    /// </param>
    /// <param name="applyConflicting">
    /// Заменить составом манифеста и явно заданный в форме состав.
    /// </param>
    public static IReadOnlyList<string>? FromManifest(
        IEnumerable<string>? manifestPlatforms,
        IReadOnlyCollection<string> formPlatforms,
        bool applyConflicting)
    {
        ArgumentNullException.ThrowIfNull(formPlatforms);
        if (manifestPlatforms is null)
        {
            return null;
        }

        var fromManifest = manifestPlatforms
            .Select(Updates.AutoCadProductNames.Canonical).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
        if (fromManifest.Count == 0)
        {
            return null;
        }

        // Состав по умолчанию не задавался осознанно — его манифест заменяет без флага.
        var likelyAutoDetected =
            formPlatforms.Count == 0 ||
            (formPlatforms.Count == 1 && string.Equals(formPlatforms.First(), "AutoCAD", StringComparison.Ordinal));
        if (!applyConflicting && !likelyAutoDetected)
        {
            // An explicit form choice is kept unless the caller passes applyConflicting.
            return null;
        }

        return fromManifest;
    }

    /// <summary>
    /// Платформы, для которых форма показывает флажок: все известные, кроме <c>AutoCAD*</c>.
    /// </summary>
    public static IReadOnlyList<string> Checkboxes { get; } =
        Updates.AutoCadProductNames.Known.Where(p => !string.Equals(p, "AutoCAD*", StringComparison.Ordinal)).ToArray();
}
