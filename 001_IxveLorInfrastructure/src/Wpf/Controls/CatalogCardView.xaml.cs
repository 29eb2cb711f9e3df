using System.Windows;
using System.Windows.Controls;

namespace IxveLor.Infrastructure.Wpf.Controls;

    /// <summary>
    /// The catalog card chrome: leading content, an ends-opposite
    /// row of trailing content and badges, an optional studio row that takes that row's
    /// place, and an actions footer shown only when ActionsContent is set.
    /// </summary>
    public partial class CatalogCardView : UserControl
{
    public static readonly DependencyProperty LeadingContentProperty =
        DependencyProperty.Register(
            "LeadingContent", typeof(object),
            typeof(CatalogCardView));

    public static readonly DependencyProperty TrailingContentProperty =
        DependencyProperty.Register(
            "TrailingContent", typeof(object),
            typeof(CatalogCardView));

    /// <summary>
    /// While set, the studio row is shown in place of the ends-opposite row.
    /// Null leaves the ends-opposite row visible.
    /// </summary>
    public static readonly DependencyProperty StudioContentProperty =
        DependencyProperty.Register(
            "StudioContent", typeof(object),
            typeof(CatalogCardView),
            new PropertyMetadata(null, static (d, _) => ((CatalogCardView)d).RecomputeStudioRow()));

    public static readonly DependencyProperty BadgesContentProperty =
        DependencyProperty.Register(
            "BadgesContent", typeof(object),
            typeof(CatalogCardView));

    /// <summary>
    /// Null renders NO divider and no footer row at all.
    /// </summary>
    public static readonly DependencyProperty ActionsContentProperty =
        DependencyProperty.Register(
            "ActionsContent", typeof(object),
            typeof(CatalogCardView));

    /// <summary>
    /// The default equals MinCardWidth. The XAML also clamps the border with MinWidth 280, so
    /// smaller values cannot narrow the card.
    /// </summary>
    public static readonly DependencyProperty CardWidthProperty =
        DependencyProperty.Register(
            "CardWidth", typeof(double),
            typeof(CatalogCardView),
            new PropertyMetadata(MinCardWidth));

    /// <summary>
    /// Kept in step with the MinWidth in the XAML, which repeats the literal instead of binding to
    /// this constant.
    /// </summary>
    public const double MinCardWidth = 280d;

    public CatalogCardView()
    {
        InitializeComponent();
        this.RecomputeStudioRow();
    }

    public double CardWidth
    {
        get => (double)this.GetValue(CardWidthProperty);
        set => this.SetValue(CardWidthProperty, value);
    }

    public object? LeadingContent
    {
        get => this.GetValue(LeadingContentProperty);
        set => this.SetValue(LeadingContentProperty, value);
    }

    public object? TrailingContent
    {
        get => this.GetValue(TrailingContentProperty);
        set => this.SetValue(TrailingContentProperty, value);
    }

    public object? StudioContent
    {
        get => this.GetValue(StudioContentProperty);
        set => this.SetValue(StudioContentProperty, value);
    }

    public object? BadgesContent
    {
        get => this.GetValue(BadgesContentProperty);
        set => this.SetValue(BadgesContentProperty, value);
    }

    public object? ActionsContent
    {
        get => this.GetValue(ActionsContentProperty);
        set => this.SetValue(ActionsContentProperty, value);
    }

    /// <summary>
    /// Shows the studio row host when StudioContent is set and the ends-opposite
    /// row otherwise.
    /// </summary>
    private void RecomputeStudioRow()
    {
        // The constructor calls this after InitializeComponent, but the property callback can fire
        // before the named elements exist. This guard skips that case, and the constructor call
        // then applies the current value.
        if (this.StudioRowHost is null || this.EndsOppositeRow is null)
        {
            return;
        }

        // Both rows sit in the same grid cell, column 1 of row 0. Exactly one is made visible so
        // they never overlap.
        bool hasStudio = this.StudioContent is not null;
        // Only null counts as no studio. An empty string or an empty panel still replaces the
        // trailing content and badges.
        this.StudioRowHost.Visibility = hasStudio ? Visibility.Visible : Visibility.Collapsed;
        this.EndsOppositeRow.Visibility = hasStudio ? Visibility.Collapsed : Visibility.Visible;
    }
}
