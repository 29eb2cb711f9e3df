/*
 * Keeps a bell control in step with a NotificationFeed dependency property. Setting Feed moves the
 * PropertyChanged and WasReset handlers from the old feed to the new one, binds the list to the
 * feed's items and redraws. Feed changes, loading and opening the panel all funnel into
 * RefreshPresentation. That method hides the whole control when there is no feed or its route is
 * missing, and otherwise sets the badge, count, status text and button states. Feed events can
 * arrive off the UI thread, so handlers marshal them onto the Dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using IxveLor.Infrastructure.Wpf.Bell;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>Reusable shell presentation for the notification feed: unread badge, panel and links.</summary>
public partial class ShellBell : UserControl
{
    public static readonly DependencyProperty FeedProperty = DependencyProperty.Register(
        nameof(Feed), typeof(NotificationFeed), typeof(ShellBell), new PropertyMetadata(null, OnFeedChanged));

    public ShellBell()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public NotificationFeed? Feed { get => (NotificationFeed?)GetValue(FeedProperty); set => SetValue(FeedProperty, value); }

    private static void OnFeedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bell = (ShellBell)d;
        // The old feed is unsubscribed first, so a replaced feed can no longer redraw or close
        // this control.
        if (e.OldValue is NotificationFeed oldFeed)
        {
            oldFeed.PropertyChanged -= bell.OnFeedPropertyChanged;
            oldFeed.WasReset -= bell.OnFeedReset;
        }

        if (e.NewValue is NotificationFeed newFeed)
        {
            newFeed.PropertyChanged += bell.OnFeedPropertyChanged;
            newFeed.WasReset += bell.OnFeedReset;
            bell.List.ItemsSource = newFeed.Items;
        }
        else
        {
            // With no feed, the list is cleared and the toggle is unchecked so the panel closes.
            bell.List.ItemsSource = null;
            bell.Toggle.IsChecked = false;
        }

        bell.RefreshPresentation();
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => RefreshPresentation();

    /// <summary>
    /// A reset closes the panel. Calls made on another thread are queued to the Dispatcher, because
    /// a WPF control may only be changed on its owning thread.
    /// </summary>
    private void OnFeedReset(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess())
        {
            Toggle.IsChecked = false;
            return;
        }

        _ = Dispatcher.BeginInvoke(() => Toggle.IsChecked = false);
    }

    private void OnFeedPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (Dispatcher.CheckAccess())
        {
            RefreshPresentation();
            return;
        }

        _ = Dispatcher.BeginInvoke(RefreshPresentation);
    }

    private void RefreshPresentation()
    {
        var feed = Feed;
        // A null feed takes priority over a missing route. Either reason hides the control and
        // writes a log line on every refresh, so the message repeats with each feed property
        // change.
        var unroutedReason = feed is null ? "FeedMissing" : feed.IsRouteMissing ? "RouteMissing" : null;
        Visibility = unroutedReason is null ? Visibility.Visible : Visibility.Collapsed;
        if (unroutedReason is not null)
        {
            Infrastructure.Logging.LoggerFactory.Default.CreateLogger("ShellBell").Info(
                $"PublicNotificationsBell hosted in Unrouted=true Reason={unroutedReason}");
        }
        // Return after hiding, because every later line reads the feed.
        if (feed is null)
        {
            return;
        }

        // UnreadCount is nullable, so null hides the badge and leaves the text empty. For example,
        // 0 hides the badge, 5 shows "5" and 150 shows "99+".
        Badge.Visibility = feed.UnreadCount is > 0 ? Visibility.Visible : Visibility.Collapsed;
        Count.Text = feed.UnreadCount is > 99 ? "99+" : feed.UnreadCount?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        var loc = IxveLor.Infrastructure.Localization.LocalizationService.Instance;
        (Status.Text, Status.Visibility) = feed.ListState switch
        {
            BellListState.Loading => (loc["Bell.ListLoading"], Visibility.Visible),
            BellListState.Empty => (loc["Bell.ListEmpty"], Visibility.Visible),
            BellListState.Failed => (loc["Bell.ListFailed"], Visibility.Visible),
            _ => (string.Empty, Visibility.Collapsed),
        };
        // A resource reference is used rather than a fixed brush, so the Failed state's Danger
        // colour and the MutedText colour follow theme changes.
        Status.SetResourceReference(TextBlock.ForegroundProperty,
            feed.ListState == BellListState.Failed ? "Danger" : "MutedText");
        var isOnline = feed.IsOnline;
        // Mark-all needs the feed online and at least one loaded item. The More button is shown
        // whenever HasMore is true but is enabled only while online.
        MarkAll.IsEnabled = isOnline && feed.Items.Count > 0;
        More.Visibility = feed.HasMore ? Visibility.Visible : Visibility.Collapsed;
        More.IsEnabled = isOnline;
    }

    /// <summary>
    /// The refresh runs before awaiting OpenAsync, so the panel shows the current state while
    /// loading. Because this is async void, exceptions are recorded here rather than escaping to
    /// the dispatcher.
    /// </summary>
    private async void OnOpened(object sender, RoutedEventArgs e)
    {
        if (Feed is not { } feed)
        {
            return;
        }

        RefreshPresentation();
        try
        {
            await feed.OpenAsync();
        }
        catch (Exception exception)
        {
            Infrastructure.Diagnostics.FailureFunnel.Record(exception, "OpenListLoad", "Shell.Bell");
        }
    }

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        // Only buttons tagged with a BellItem are handled. The panel closes before the item is
        // activated.
        if (sender is not Button { Tag: BellItem item } || Feed is not { } feed)
        {
            return;
        }

        Toggle.IsChecked = false;
        feed.Activate(item);
    }

    private async void OnMarkAllRead(object sender, RoutedEventArgs e)
    {
        if (Feed is not { } feed)
        {
            return;
        }
        try
        {
            await feed.MarkAllReadAsync();
        }
        catch (Exception exception)
        {
            Infrastructure.Diagnostics.FailureFunnel.Record(exception, "MarkAllRead", "Shell.Bell");
        }
    }

    /// <summary>
    /// Like the other button handlers, this records a failure instead of letting it escape the
    /// async void method.
    /// </summary>
    private async void OnLoadMore(object sender, RoutedEventArgs e)
    {
        if (Feed is not { } feed)
        {
            return;
        }
        try
        {
            await feed.LoadMoreAsync();
        }
        catch (Exception exception)
        {
            Infrastructure.Diagnostics.FailureFunnel.Record(exception, "LoadMore", "Shell.Bell");
        }
    }
}
