// The geo K7 luminance instrument panel, expressed for the .NET 4.8 WPF
// layer. Mirrors src/Shared/apps/shell/src/styles/root.css and the topbar's
// issue pills: same tokens, same roles, so the panel cannot drift from the
// shell it hosts.

using System.Windows.Media;

namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>
    /// Every role getter reads IsDark on each access, so a brush must be fetched again after the
    /// theme flips; a brush held from before keeps the old theme.
    /// </summary>
    internal static class Net48Palette
    {
        /// <summary>
        /// Follows AutoCAD's own COLORTHEME (see AutoCadColorTheme.IsDark,
        /// which sets this), so a panel docked under a light ribbon is
        /// not left dark. Dark stays the default: a panel whose setup
        /// never reads the theme reads as before.
        /// </summary>
        internal static bool IsDark { get; set; } = true;

        private static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen brushes are immutable and usable from any thread, so these shared statics can
            // serve panels on different dispatchers.
            brush.Freeze();
            return brush;
        }

        // --- dark: the default, same frozen brushes as before ---

        private static class Dark
        {
            internal static readonly SolidColorBrush BgDark = Frozen(0x2B, 0x2B, 0x2B); // --geo-bg-dark
            internal static readonly SolidColorBrush BgMedium = Frozen(0x28, 0x2C, 0x31); // --geo-bg-medium
            internal static readonly SolidColorBrush Surface = Frozen(0x33, 0x38, 0x3E); // --geo-surface (panel 01)
            internal static readonly SolidColorBrush BorderBrush = Frozen(0x43, 0x48, 0x4F); // --geo-border-primary
            internal static readonly SolidColorBrush TextPrimary = Frozen(0xFF, 0xFF, 0xFF);
            internal static readonly SolidColorBrush TextSecondary = Frozen(0xA2, 0xA9, 0xB1); // --geo-text-secondary
            internal static readonly SolidColorBrush Accent = Frozen(0x21, 0x96, 0xF3); // --app-primary-color
            internal static readonly SolidColorBrush AccentForeground = Frozen(0x64, 0xB5, 0xF6); // issue warn-dim
            internal static readonly SolidColorBrush TextOnAccentFill = Frozen(0x00, 0x00, 0x00);
            internal static readonly SolidColorBrush ErrorText = Frozen(0xFF, 0x84, 0x84); // issue critical
            internal static readonly SolidColorBrush SuccessText = Frozen(0x46, 0xC8, 0x8A); // issue ok
        }

        // --- light: AutoCAD 2025's light ribbon, with the geo K7 role names
        // carried over, so code keeps reading as a mapping rather than a
        // palette ---

        private static class Light
        {
            /// <summary>
            /// The light set keeps the dark role names, so BgDark here is white; the name gives the
            /// role, not the colour.
            /// </summary>
            internal static readonly SolidColorBrush BgDark = Frozen(0xFF, 0xFF, 0xFF);
            internal static readonly SolidColorBrush BgMedium = Frozen(0xEF, 0xF1, 0xF4);
            internal static readonly SolidColorBrush Surface = Frozen(0xFF, 0xFF, 0xFF);
            internal static readonly SolidColorBrush BorderBrush = Frozen(0x9A, 0xA3, 0xAE);
            internal static readonly SolidColorBrush TextPrimary = Frozen(0x14, 0x1A, 0x20);
            internal static readonly SolidColorBrush TextSecondary = Frozen(0x5E, 0x69, 0x75);
            internal static readonly SolidColorBrush Accent = Frozen(0x15, 0x65, 0xC0);
            internal static readonly SolidColorBrush AccentForeground = Frozen(0x13, 0x5E, 0xB5);
            /// <summary>
            /// TextOnAccentFill inverts with the theme: black on the light dark-theme accent, white
            /// on the deeper light-theme accent.
            /// </summary>
            internal static readonly SolidColorBrush TextOnAccentFill = Frozen(0xFF, 0xFF, 0xFF);
            internal static readonly SolidColorBrush ErrorText = Frozen(0xB4, 0x23, 0x2A);
            internal static readonly SolidColorBrush SuccessText = Frozen(0x1F, 0x78, 0x33);
        }

        // --- the roles panels actually read: one check, in one place ---

        internal static SolidColorBrush BgDark => IsDark ? Dark.BgDark : Light.BgDark;
        internal static SolidColorBrush BgMedium => IsDark ? Dark.BgMedium : Light.BgMedium;
        internal static SolidColorBrush Surface => IsDark ? Dark.Surface : Light.Surface;
        internal static SolidColorBrush BorderBrush => IsDark ? Dark.BorderBrush : Light.BorderBrush;
        internal static SolidColorBrush TextPrimary => IsDark ? Dark.TextPrimary : Light.TextPrimary;
        internal static SolidColorBrush TextSecondary => IsDark ? Dark.TextSecondary : Light.TextSecondary;
        internal static SolidColorBrush Accent => IsDark ? Dark.Accent : Light.Accent;
        internal static SolidColorBrush AccentForeground => IsDark ? Dark.AccentForeground : Light.AccentForeground;
        internal static SolidColorBrush TextOnAccentFill => IsDark ? Dark.TextOnAccentFill : Light.TextOnAccentFill;
        internal static SolidColorBrush ErrorText => IsDark ? Dark.ErrorText : Light.ErrorText;
        internal static SolidColorBrush SuccessText => IsDark ? Dark.SuccessText : Light.SuccessText;
    }
}
