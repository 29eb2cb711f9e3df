/*
 * Turns a release form's request JSON, attached file names and pending manifest path into one text
 * key. It then compares that key with a stored baseline to decide whether closing the form needs a
 * discard prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.Wpf.ViewModels
{
    /// <summary>
    /// Снимок состояния формы: детерминированный ключ по значимым полям и вложенным файлам.
    /// Сравнение снимка с сохранённой базовой линией — критерий несохранённых изменений.
    /// </summary>
    public static class ReleaseFormSnapshot
    {
        public static string Key(string requestJson, IEnumerable<string> fileNames, string pendingManifestPath)
        {
            ArgumentNullException.ThrowIfNull(requestJson);
            ArgumentNullException.ThrowIfNull(fileNames);
            // Ordinal sorting means the same set of files gives the same key whatever order they
            // were added in. A null manifest path counts the same as an empty one.
            return requestJson
                + "\n"
                + string.Join("|", fileNames.OrderBy(static name => name, StringComparer.Ordinal))
                + "\n"
                + (pendingManifestPath ?? string.Empty);
        }

        public static bool HasChanges(string? baselineKey, string? currentKey)
            => !string.Equals(baselineKey, currentKey, StringComparison.Ordinal);

        /// <summary>
        /// A close started by the page itself skips the prompt even when there are unsaved edits.
        /// </summary>
        public static ReleaseCloseAction DecideClose(bool closedByPage, string? baselineKey, string? currentKey)
            => closedByPage || !HasChanges(baselineKey, currentKey)
                ? ReleaseCloseAction.Close
                : ReleaseCloseAction.AskDiscard;
    }
}
