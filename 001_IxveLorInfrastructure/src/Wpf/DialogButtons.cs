/*
 * Creates dialog buttons whose style comes from resource keys, and a right-aligned footer bar that
 * holds them. Primary and Secondary also set the button's IsDefault or IsCancel flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace IxveLor.Infrastructure.Wpf
{
    // Shared look-and-feel for dialog action buttons and the dialog button bar.
    // Every button goes through one of three shapes.
    public static class DialogButtons
    {
        public static Button Primary(object content, bool isDefault = false)
        {
            var button = Make(content, "PrimaryButton");
            button.IsDefault = isDefault;
            return button;
        }

        public static Button Secondary(object content, bool isCancel = false)
        {
            var button = Make(content, "SecondaryButton");
            button.IsCancel = isCancel;
            return button;
        }

        public static Button Danger(object content)
            => Make(content, "DangerButtonSolid");

        // The bar itself. Its look comes from the DialogFooterBar style.
        public static Border Footer(params Button[] buttons)
        {
            // A null array throws, while calling with no arguments gives an empty bar.
            ArgumentNullException.ThrowIfNull(buttons);
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            for (var i = 0; i < buttons.Length; i++)
            {
                // Every button after the first gets an 8-pixel left gap, which overwrites any
                // margin it already had.
                if (i > 0)
                {
                    buttons[i].Margin = new Thickness(8, 0, 0, 0);
                }
                panel.Children.Add(buttons[i]);
            }
            var bar = new Border { Child = panel };
            bar.SetResourceReference(FrameworkElement.StyleProperty, "DialogFooterBar");
            return bar;
        }

        private static Button Make(object content, string styleKey)
        {
            var button = new Button { Content = content };
            // SetResourceReference looks the style up dynamically, so it follows resource changes.
            // A missing key leaves the button's default style in place.
            button.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
            return button;
        }
    }
}
