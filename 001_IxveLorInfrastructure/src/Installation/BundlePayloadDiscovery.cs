using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxveLor.Infrastructure.Installation.Models;

namespace IxveLor.Infrastructure.Installation
{
    /// <summary>
    /// Discovers the bundle's own payload files, canonicalizes them into
    /// runtime targets, and clamps each target's series band to what the
    /// runtime can actually load.
    /// </summary>
    public static class BundlePayloadDiscovery
    {
        // A family is the name with its version numbers masked.
        public static string FamilyOf(string name)
        {
            return string.IsNullOrWhiteSpace(name)
                ? null
                : FrameworkSeries.MaskNumbers(name);
        }

        public static IReadOnlyList<RuntimeTarget> Discover(
            string bundlePath, string productName, string declaredMin = null, string declaredMax = null)
        {
            ArgumentNullException.ThrowIfNull(bundlePath, nameof(bundlePath));
            // A missing bundle folder yields no targets rather than throwing.
            if (!Directory.Exists(bundlePath)) return Array.Empty<RuntimeTarget>();

            // Paths are made relative to the bundle so canonicalization sees the same names
            // wherever the bundle sits.
            var relatives = Directory.GetFiles(bundlePath, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(bundlePath, f));
            var declared = FrameworkSeries.Canonicalize(
                relatives, productName, declaredMin, declaredMax);

            return declared.Payloads.Select(t => new RuntimeTarget
            {
                Framework = t.Framework,
                DllPath = t.DllPath,
                SeriesMin = t.SeriesMin,
                SeriesMax = t.SeriesMax,
            }).ToList();
        }

        /// <summary>
        /// The product's DLL among a flat list of bundle files: the one named after the product,
        /// or the only DLL; ambiguous when several qualify.
        /// </summary>
        public static (string Module, bool Ambiguous) Find(IEnumerable<string> relativePaths, string productName)
        {
            var dlls = relativePaths.Select(p => p.Replace('\\', '/'))
                .Where(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();
            var named = dlls.Where(p => FrameworkSeries.NameMatches(p, productName)).ToList();
            var pool = named.Count > 0 ? named : dlls;
            return pool.Count == 1 ? (pool[0], false) : (null, pool.Count > 1);
        }

        // Each payload's band is clamped to what the runtime can actually
        // load; a payload with no overlap with the runtime's bands is
        // incompatible and dropped.
        public static IReadOnlyList<RuntimeTarget> ClampToRuntimeBands(
            IEnumerable<RuntimeTarget> declared)
        {
            ArgumentNullException.ThrowIfNull(declared, nameof(declared));
            var mastered = new List<RuntimeTarget>();
            foreach (var t in declared)
            {
                if (!FrameworkRuntimeBands.TryRuntimeBounds(
                    t.Framework, out var low, out var high))
                {
                    // Families without known runtime bounds keep their declared band unchanged.
                    mastered.Add(t); // unknown family: never guessed at
                    continue;
                }
                if (FrameworkRuntimeBands.Parse(t.SeriesMin) == null ||
                    FrameworkRuntimeBands.Parse(t.SeriesMax) == null)
                {
                    mastered.Add(t); // unparseable band: kept as declared
                    continue;
                }
                // Example: declared 2-9 against a runtime band of 4-7 narrows to 4-7; declared 8-9
                // gives min 8 above max 7 and is dropped.
                var clampedMin = FrameworkSeries.Compare(t.SeriesMin, low) >= 0 ? t.SeriesMin : low;
                var clampedMax = FrameworkSeries.Compare(t.SeriesMax, high) <= 0 ? t.SeriesMax : high;
                if (FrameworkSeries.Compare(clampedMin, clampedMax) > 0)
                {
                    // No overlap with the runtime's bands: incompatible.
                    continue;
                }
                mastered.Add(new RuntimeTarget
                {
                    Framework = t.Framework,
                    DllPath = t.DllPath,
                    SeriesMin = clampedMin,
                    SeriesMax = clampedMax,
                });
            }
            return mastered;
        }
    }
}
