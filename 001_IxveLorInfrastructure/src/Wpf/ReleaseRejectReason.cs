using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Причина отклонения сборки: готовые формулировки плюс свободный текст. Порядок шаблонов
/// фиксирован: 1 содержимое пакета, 2 пакет не загружается, 3 подпись, 4 описание,
/// 5 журнал изменений.
/// </summary>
public static class ReleaseRejectReason
{
    /// <summary>сами ключи ресурсов, а не тексты</summary>
    public static IReadOnlyList<string> TemplateKeys { get; } =
    [
        "RejectRelease_TemplatePackageContents",
        "RejectRelease_TemplateDoesNotLoad",
        "RejectRelease_TemplateSignature",
        "RejectRelease_TemplateDescription",
        "RejectRelease_TemplateChangelog",
    ];
    /// <summary>
    /// Каждый выбранный шаблон идёт отдельной строкой с тире, свободное поле — после пустой
    /// строки. Пустые и из пробелов части отбрасываются.
    /// </summary>
    public static string Compose(IEnumerable<string> templates, string? details)
    {
        ArgumentNullException.ThrowIfNull(templates);

        // Templates keep their given order; blank ones are dropped before the dash is added, so no
        // empty "— " line appears.
        List<string> parts = templates.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => "— " + t.Trim()).ToList();
        string trimmed = details?.Trim() ?? string.Empty;
        if (trimmed.Length > 0)
        {
            // The blank separator goes in only when templates precede the details, e.g. two
            // templates plus details give "— A\n— B\n\ndetails"; details alone give just
            // "details".
            if (parts.Count > 0)
            {
                parts.Add(string.Empty);
            }

            parts.Add(trimmed);
        }

        // Lines are joined with '\n' whatever the platform newline; no input at all yields an
        // empty string.
        return string.Join('\n', parts);
    }

    /// <summary>ту же проверку, что у остальных опасных действий</summary>
    public static bool TryAccept(IEnumerable<string> templates, string? details, out string reason)
        => DangerousActionReason.TryNormalize(Compose(templates, details), out reason);
}
