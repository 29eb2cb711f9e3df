/*
 * Collects installed AutoCAD products of series R25.1 and newer from HKLM, along with the
 * per-product targets written by the setup script. It condenses both into one Reading that holds
 * an overall state and the lists that the prompt and settings code use. Read is the registry entry
 * point. ReadProducts and ReadTargets return raw lists, and From does all filtering and matching,
 * so tests or callers can also feed From hand-built lists. A product and a target match when both
 * series and product key are equal, ignoring case. On non-Windows, or when the registry raises an
 * access or I/O error, the result is the same as having no modern AutoCAD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxveLor.Infrastructure.Diagnostics;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>Общее состояние загрузки плагинов AutoCAD 2026+ из %ProgramData%.</summary>
    public enum AcadProgramDataScanState
    {
        /// <summary>AutoCAD 2026 и новее не установлен — настраивать нечего.</summary>
        NoModernAutoCad,
        /// <summary>Ни у одной цели нет записанной настройки.</summary>
        NotConfigured,
        /// <summary>
        /// Every target in the modern series has a non-zero DWORD Enabled, and each modern series
        /// has at least one target.
        /// </summary>
        Enabled,
        /// <summary>
        /// No target is enabled, and every modern series has at least one target with a recorded
        /// value. Targets with no value may still exist alongside.
        /// </summary>
        Disabled,
        /// <summary>Часть целей включена, часть нет (или без настройки).</summary>
        Mixed,
    }

    /// <summary>
    /// Читает, как настроена загрузка из %ProgramData% у установленных AutoCAD 2026+ (серия
    /// <see cref="MinimumSeries"/> и новее). Продукты — разделы <c>HKLM\SOFTWARE\Autodesk\AutoCAD\&lt;серия&gt;\&lt;продукт&gt;</c>
    /// (значение <c>ProductName</c>); цели, записанные скриптом <see cref="AcadScanWriter.ScriptFileName"/>, —
    /// разделы <c>HKLM\SOFTWARE\IxveLor\AcadProgramDataScan\Targets\&lt;серия&gt;\&lt;продукт&gt;</c> со значениями
    /// <c>Enabled</c> (DWORD 0/1) и <c>BlockReason</c> (имя <see cref="VerticalBlockReason"/>).
    /// </summary>
    public static class AcadProgramDataScan
    {
        /// <summary>
        /// Series codes are compared through AutoCadSeries.IsAtLeast, not as plain strings.
        /// Products and targets below this series are ignored.
        /// </summary>
        public const string MinimumSeries = "R25.1";
        public const string AutoCadRoot = @"SOFTWARE\Autodesk\AutoCAD";
        /// <summary>
        /// Targets sit under the same HKLM key that AcadScanUserChoiceReader reads, in a Targets
        /// subkey with series, then product, below it.
        /// </summary>
        public const string TargetsKeyPath = AcadScanUserChoiceReader.KeyPath + @"\Targets";
        public const string EnabledValueName = "Enabled";
        public const string BlockReasonValueName = "BlockReason";

        /// <summary>Установленный продукт AutoCAD серии 2026+.</summary>
        public sealed class Product
        {
            /// <summary>
            /// A blank or missing ProductName falls back to the registry key name, so DisplayName
            /// is empty only if productKey is.
            /// </summary>
            public Product(string series, string productKey, string? displayName)
            {
                Series = series;
                ProductKey = productKey;
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? productKey : displayName!;
            }

            public string Series { get; }
            public string ProductKey { get; }
            public string DisplayName { get; }
        }

        /// <summary>Цель, которую скрипт не смог подготовить.</summary>
        public sealed class BlockedProduct
        {
            public BlockedProduct(string series, string productKey, string displayName, VerticalBlockReason reason)
            {
                Series = series;
                ProductKey = productKey;
                DisplayName = displayName;
                Reason = reason;
            }

            public string Series { get; }
            public string ProductKey { get; }
            public string DisplayName { get; }
            public VerticalBlockReason Reason { get; }
        }

        /// <summary>Записанная цель: серия, продукт, включено ли (null — значения нет), причина блокировки.</summary>
        public sealed class Target
        {
            public Target(string series, string productKey, bool? enabled, VerticalBlockReason? blockReason = null)
            {
                Series = series;
                ProductKey = productKey;
                Enabled = enabled;
                BlockReason = blockReason;
            }

            public string Series { get; }
            public string ProductKey { get; }
            public bool? Enabled { get; }
            public VerticalBlockReason? BlockReason { get; }
        }

        /// <summary>
        /// Result of From. Every list holds only series R25.1 and newer, and the series lists are
        /// distinct ignoring case.
        /// </summary>
        public sealed class Reading
        {
            public AcadProgramDataScanState State { get; init; }
            /// <summary>Серии 2026+, у которых установлен хоть один продукт.</summary>
            public IReadOnlyList<string> ModernSeries { get; init; } = Array.Empty<string>();
            public int ModernSeriesCount => ModernSeries.Count;
            public int TargetCount { get; init; }
            public int EnabledCount { get; init; }
            /// <summary>Серии, где включена хотя бы одна цель.</summary>
            public IReadOnlyList<string> EnabledSeries { get; init; } = Array.Empty<string>();
            /// <summary>Серии, где ни у одной цели нет записанной настройки.</summary>
            public IReadOnlyList<string> SeriesWithoutValue { get; init; } = Array.Empty<string>();
            /// <summary>Продукты без своего раздела цели.</summary>
            public IReadOnlyList<Product> UncoveredProducts { get; init; } = Array.Empty<Product>();
            /// <summary>
            /// Targets with a recognised BlockReason. Each is named after the matching product's
            /// DisplayName, or after its own product key when no product matches.
            /// </summary>
            public IReadOnlyList<BlockedProduct> BlockedProducts { get; init; } = Array.Empty<BlockedProduct>();
        }

        /// <summary>
        /// Only IOException, UnauthorizedAccessException and SecurityException are turned into the
        /// empty reading; any other exception reaches the caller.
        /// </summary>
        public static Reading Read()
        {
            // On non-Windows the registry is not touched, and the empty lists give State
            // NoModernAutoCad.
            if (!OperatingSystem.IsWindows())
                return From(Array.Empty<Product>(), Array.Empty<Target>());
            try
            {
                return From(ReadProducts(), ReadTargets());
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return From(Array.Empty<Product>(), Array.Empty<Target>());
            }
        }

        /// <summary>Сводит установленные продукты 2026+ и записанные цели в одно чтение.</summary>
        public static Reading From(IReadOnlyList<Product> products, IReadOnlyList<Target> targets)
        {
            // Filtering by series is repeated here so that hand-built product lists obey the same
            // minimum as ReadProducts.
            var modern = products.Where(p => AutoCadSeries.IsAtLeast(p.Series, MinimumSeries)).ToList();
            var series = modern.Select(p => p.Series).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Targets of series with no installed modern product are dropped. They count in no
            // total and never affect the state.
            var ours = targets.Where(t => series.Contains(t.Series, StringComparer.OrdinalIgnoreCase)).ToList();

            bool Same(Target t, Product p) =>
                string.Equals(t.Series, p.Series, StringComparison.OrdinalIgnoreCase)
                && string.Equals(t.ProductKey, p.ProductKey, StringComparison.OrdinalIgnoreCase);
            // Used only for blocked products. A target with no installed product of the same key
            // keeps its raw key as the name.
            string NameOf(Target t) => modern.FirstOrDefault(p => Same(t, p))?.DisplayName ?? t.ProductKey;

            var enabled = ours.Where(t => t.Enabled == true).ToList();
            // A series is "without value" when none of its targets has a DWORD Enabled, which
            // includes a series with no target at all. A single target with Enabled 0 is enough to
            // take the series off this list.
            var withoutValue = series
                .Where(s => !ours.Any(t => t.Enabled.HasValue && string.Equals(t.Series, s, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // The order of checks matters. With modern series present and no target carrying a
            // value (or no target at all, since All over an empty list is true), the state is
            // NotConfigured before any counts are compared. Example: series R25.1 and R26.0, with
            // R25.1/ACAD enabled and R26.0/ACAD without a value. That gives ours 2, enabled 1 and
            // withoutValue [R26.0], so neither Enabled nor Disabled fits and the result is Mixed.
            // A target without a value also blocks Enabled even when another target in its series
            // is enabled.
            var state = series.Count == 0 ? AcadProgramDataScanState.NoModernAutoCad
                : ours.All(t => !t.Enabled.HasValue) ? AcadProgramDataScanState.NotConfigured
                : enabled.Count == ours.Count && withoutValue.Count == 0 ? AcadProgramDataScanState.Enabled
                : enabled.Count == 0 && withoutValue.Count == 0 ? AcadProgramDataScanState.Disabled
                : AcadProgramDataScanState.Mixed;

            return new Reading
            {
                State = state,
                ModernSeries = series,
                TargetCount = ours.Count,
                EnabledCount = enabled.Count,
                EnabledSeries = enabled.Select(t => t.Series).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                SeriesWithoutValue = withoutValue,
                UncoveredProducts = modern.Where(p => !ours.Any(t => Same(t, p))).ToList(),
                BlockedProducts = ours.Where(t => t.BlockReason.HasValue)
                    .Select(t => new BlockedProduct(t.Series, t.ProductKey, NameOf(t), t.BlockReason!.Value))
                    .ToList(),
            };
        }

        /// <summary>
        /// Lists the series subkeys under HKLM AutoCAD and skips those below the minimum. It adds
        /// one Product per product subkey and skips keys that vanish between listing and opening.
        /// </summary>
        private static List<Product> ReadProducts()
        {
            var list = new List<Product>();
            using var root = Registry.LocalMachine.OpenSubKey(AutoCadRoot);
            if (root is null)
                return list;
            foreach (var series in root.GetSubKeyNames())
            {
                if (!AutoCadSeries.IsAtLeast(series, MinimumSeries))
                    continue;
                using var seriesKey = root.OpenSubKey(series);
                if (seriesKey is null)
                    continue;
                foreach (var product in seriesKey.GetSubKeyNames())
                {
                    using var productKey = seriesKey.OpenSubKey(product);
                    if (productKey is null)
                        continue;
                    // ProductName is used only when it is a string value. Any other type becomes
                    // null, and the key name is shown instead.
                    list.Add(new Product(series, product, productKey.GetValue("ProductName") as string));
                }
            }
            return list;
        }

        /// <summary>
        /// Reads every series and product subkey under Targets without filtering by series. From
        /// later discards the targets that match no installed modern series.
        /// </summary>
        private static List<Target> ReadTargets()
        {
            var list = new List<Target>();
            using var root = Registry.LocalMachine.OpenSubKey(TargetsKeyPath);
            if (root is null)
                return list;
            foreach (var series in root.GetSubKeyNames())
            {
                using var seriesKey = root.OpenSubKey(series);
                if (seriesKey is null)
                    continue;
                foreach (var product in seriesKey.GetSubKeyNames())
                {
                    using var target = seriesKey.OpenSubKey(product);
                    if (target is null)
                        continue;
                    // Only a DWORD counts here, which the registry API returns as int: 0 means off
                    // and any other number means on. A string or QWORD value leaves Enabled null.
                    bool? enabled = target.GetValue(EnabledValueName) is int value ? value != 0 : null;
                    // The name is trimmed and parsed ignoring case. A numeric string that parses
                    // to an undefined value, such as "7", is rejected by IsDefined and gives no
                    // reason.
                    VerticalBlockReason? reason = target.GetValue(BlockReasonValueName) is string text
                        && Enum.TryParse(text.Trim(), ignoreCase: true, out VerticalBlockReason parsed)
                        && Enum.IsDefined(typeof(VerticalBlockReason), parsed)
                        ? parsed : null;
                    list.Add(new Target(series, product, enabled, reason));
                }
            }
            return list;
        }
    }
}
