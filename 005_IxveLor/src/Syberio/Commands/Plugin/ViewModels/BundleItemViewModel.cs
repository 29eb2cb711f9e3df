/*
 * Wraps one BundleInfo for display in the bundle manager. Plain properties pass straight through
 * to the wrapped model. Derived ones compute status text, an icon, a sort weight, whether autoload
 * can be toggled or the bundle loaded, and comma-joined platform and command lists from its
 * components. Update swaps the model and raises change notifications, so bound views refresh
 * without a new view model.
 */
using System;
using IxveLor.Infrastructure.Mvvm;
using System.Linq;
using IxveLor.AutoCAD.Plugin.BundleManagement;

namespace Syberio.Commands.Plugin.ViewModels
{
    /// <summary>
    /// 平台本体ViewModel
    /// </summary>
    public class BundleItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Never null, because both the constructor and Update reject null. Every property reads it
        /// on each get.
        /// </summary>
        private BundleInfo _bundle;

        public BundleItemViewModel(BundleInfo bundle)
        {
            ArgumentNullException.ThrowIfNull(bundle);
            _bundle = bundle;
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        public void Update(BundleInfo bundle)
        {
            ArgumentNullException.ThrowIfNull(bundle);
            _bundle = bundle;
            // The derived properties are raised along with the plain ones, because they are
            // recomputed from _bundle on read.
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Version));
            OnPropertyChanged(nameof(Author));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(BundleFolderName));
            OnPropertyChanged(nameof(IsAutoloadEnabled));
            OnPropertyChanged(nameof(IsLoaded));
            OnPropertyChanged(nameof(IsIxvelorPlugin));
            OnPropertyChanged(nameof(IsSelfBundle));
            OnPropertyChanged(nameof(HasValidManifest));
            OnPropertyChanged(nameof(ManifestError));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusIcon));
            OnPropertyChanged(nameof(CanToggleAutoload));
            OnPropertyChanged(nameof(CanLoad));
            OnPropertyChanged(nameof(PlatformsText));
            OnPropertyChanged(nameof(CommandsText));
            OnPropertyChanged(nameof(HasCommands));
        }

        public BundleInfo Model => _bundle;
        public string DisplayName => _bundle.DisplayName;
        public string Version => _bundle.Version;
        public string Author => _bundle.Author;
        public string AuthorUrl => _bundle.AuthorUrl;
        public string Description => _bundle.Description;
        public string BundleFolderName => _bundle.BundleFolderName;
        public string BundlePath => _bundle.BundlePath;
        public bool IsAutoloadEnabled => _bundle.IsAutoloadEnabled;
        public bool IsLoaded => _bundle.IsLoaded;
        public bool IsIxvelorPlugin => _bundle.IsIxvelorPlugin;
        public bool IsSelfBundle => _bundle.IsSelfBundle;
        public bool HasValidManifest => _bundle.HasValidManifest;
        public string? ManifestError => _bundle.ManifestError;

        public string StatusText
        {
            get
            {
                // The checks take precedence in this order: manifest, then autoload, then loaded.
                // An invalid manifest with a null error gives the generic missing-manifest text.
                if (!HasValidManifest) return ManifestError ?? BundleTexts.ManifestMissing;
                if (!IsAutoloadEnabled) return BundleTexts.Get("BundleManager_StatusDisabled");
                if (!IsLoaded) return BundleTexts.Get("BundleManager_StatusNotLoaded");
                return BundleTexts.Get("BundleManager_StatusLoaded");
            }
        }

        /// <summary>
        /// 状态图标（display-only）:
        /// ⚠ missing manifest / ❌ autoload disabled / ⚪ not loaded / ✅ loaded.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                // Uses the same precedence as StatusText, so the icon and text always agree.
                if (!HasValidManifest) return "⚠";
                if (!IsAutoloadEnabled) return "❌";
                if (!IsLoaded) return "⚪";
                return "✅";
            }
        }

        /// <summary>
        /// The plugin's own bundle can never have its autoload toggled, and neither can a bundle
        /// without a valid manifest.
        /// </summary>
        public bool CanToggleAutoload => !IsSelfBundle && HasValidManifest;

        /// <summary>
        /// 状态排序权重（0=运行中 最优，3=manifest 异常 最差）
        /// 用于排序：数字越小越靠前。
        /// </summary>
        public int StatusOrder
        {
            get
            {
                // For example, a valid manifest with autoload on and not loaded gives 1, which
                // sorts just after loaded bundles.
                if (!HasValidManifest) return 3;
                if (!IsAutoloadEnabled) return 2;
                return IsLoaded ? 0 : 1;
            }
        }

        /// <summary>
        /// Requires at least one component that fits the running AutoCAD, has AppType ".Net" (any
        /// case) and has an existing DLL. A bundle with only compatible non-.Net components gives
        /// false.
        /// </summary>
        public bool CanLoad => !IsSelfBundle && !IsLoaded && IsAutoloadEnabled && HasValidManifest
            && _bundle.Components.Any(c => c.IsCompatibleWithCurrentAutoCAD
                                          && string.Equals(c.AppType, ".Net", System.StringComparison.OrdinalIgnoreCase)
                                          && c.DllExists);

        /// <summary>
        /// Components with a null Platform are skipped. For example, two components of the same
        /// platform, each 2022 to 2024, collapse to one "Platform 2022–2024" entry. The same
        /// platform with a different range stays a separate entry.
        /// </summary>
        public string PlatformsText => string.Join(", ",
            _bundle.Components.Where(c => c.Platform != null)
                              .Select(c => {
                                  var range = FormatSeriesRange(c.SeriesMin, c.SeriesMax);
                                  return string.IsNullOrEmpty(range) ? c.Platform! : $"{c.Platform} {range}";
                              })
                              .Distinct(System.StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// SeriesMin/SeriesMax collapsed to a display range: both empty → empty, min==max → that value,
        /// one empty → the other, else "min–max". Used by PlatformsText via .Select so the same platform
        /// across different AutoCAD year ranges stays distinguishable (Distinct compares the full string).
        /// </summary>
        private static string FormatSeriesRange(string? min, string? max)
        {
            if (string.IsNullOrEmpty(min) && string.IsNullOrEmpty(max)) return string.Empty;
            // Reached only when at least one side is non-empty. Equal values, such as 2024 and
            // 2024, give the single value 2024.
            if (string.Equals(min, max, System.StringComparison.OrdinalIgnoreCase)) return min!;
            if (!string.IsNullOrEmpty(min) && !string.IsNullOrEmpty(max)) return $"{min}–{max}";
            return min ?? max!;
        }

        /// <summary>
        /// Commands from all components are merged, and case-insensitive duplicates are dropped.
        /// Distinct keeps the first spelling met in component order.
        /// </summary>
        public string CommandsText => string.Join(", ",
            _bundle.Components.SelectMany(c => c.Commands)
                              .Distinct(System.StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// True as soon as any component has at least one command, which mirrors whether
        /// CommandsText is non-empty.
        /// </summary>
        public bool HasCommands => _bundle.Components.Any(c => c.Commands.Count > 0);
    }
}
