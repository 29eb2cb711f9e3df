/*
 * Trims a batch of chosen file paths so that, added to the files already held, the total stays
 * within a limit. Null, empty and whitespace entries are dropped first. The result holds the kept
 * paths plus the count of all valid paths offered, so comparing that count with Files.Count shows
 * how many were cut off.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.Wpf.Helpers
{
    public static class FileSelectionLimiter
    {
        public static Selection SelectWithinLimit(
            IEnumerable<string> selectedFiles,
            int existingCount,
            int limit)
        {
            ArgumentNullException.ThrowIfNull(selectedFiles);
            if (existingCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(existingCount));
            }
            if (limit < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(limit));
            }

            var validFiles = selectedFiles.Where(file => !string.IsNullOrWhiteSpace(file)).ToList();
            // For example, limit 10, existingCount 8 and 5 valid paths give 2 slots: Files holds
            // the first 2 and SelectedCount is 5. If existingCount exceeds the limit, the slot
            // count is negative and Files is empty.
            int slotsAvailable = limit - existingCount;
            var selectedFilesWithinLimit = slotsAvailable <= 0
                ? new List<string>()
                : validFiles.Take(slotsAvailable).ToList();

            return new Selection(selectedFilesWithinLimit, validFiles.Count);
        }

        public sealed class Selection
        {
            public Selection(IReadOnlyList<string> files, int selectedCount)
            {
                Files = files;
                SelectedCount = selectedCount;
            }

            public IReadOnlyList<string> Files { get; }
            public int SelectedCount { get; }
        }
    }
}
