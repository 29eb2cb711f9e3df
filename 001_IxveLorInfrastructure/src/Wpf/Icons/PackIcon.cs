/*
 * Draws a geometry scaled to fit and centred in the control, filled with Foreground; a new Source
 * repaints through AffectsRender, and a new Foreground repaints through the override.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxveLor.Infrastructure.Wpf.Icons;

/// <summary>Значок: геометрия <see cref="Source"/>, вписанная в размер элемента и залитая цветом Foreground.</summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(Geometry), typeof(PackIcon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIcon()
    {
        // Without an explicit size the icon is 16×16, and it never takes keyboard focus.
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        FocusableProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(false));
    }

    public Geometry? Source
    {
        get => (Geometry?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A new Foreground brush has to repaint the geometry, so a redraw is requested here.
        if (e.Property == ForegroundProperty)
            InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var geometry = Source;
        if (geometry == null || geometry.Bounds.IsEmpty || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        var bounds = geometry.Bounds;
        // The smaller ratio keeps the aspect, and the 1e-6 floor avoids dividing by zero for a
        // flat shape; for example, bounds of 20×10 in a 16×16 icon give a scale of 0.8.
        var scale = Math.Min(ActualWidth / Math.Max(bounds.Width, 1e-6), ActualHeight / Math.Max(bounds.Height, 1e-6));
        // In that example the shape becomes 16×8, so it is shifted (16 − 8)/2 = 4 down, minus the
        // scaled bounds origin.
        var offsetX = (ActualWidth - bounds.Width * scale) / 2 - bounds.X * scale;
        var offsetY = (ActualHeight - bounds.Height * scale) / 2 - bounds.Y * scale;
        drawingContext.PushTransform(new MatrixTransform(scale, 0, 0, scale, offsetX, offsetY));
        drawingContext.DrawGeometry(Foreground, null, geometry);
        drawingContext.Pop();
    }
}
