using System;
using System.Windows;

namespace IxveLor.Infrastructure.Wpf.Controls
{
    /// <summary>
    /// One row of the shell-search dropdown. Item rows carry an Open
    /// delegate that dismisses the popup before following the route;
    /// header and note rows are inert. Pure model.
    /// </summary>
    public sealed record ShellSearchRow(
        ShellSearchRowKind Kind,
        string Text,
        string? Subtitle = null,
        Action? Open = null)
    {
        /// <summary>Keyboard navigation moves over selectable rows only.</summary>
        public bool IsSelectable => Kind == ShellSearchRowKind.Item;

        /// <summary>A subtitle row collapses outright when there is no
        /// subtitle.</summary>
        public Visibility SubtitleVisibility => string.IsNullOrEmpty(Subtitle)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
}
