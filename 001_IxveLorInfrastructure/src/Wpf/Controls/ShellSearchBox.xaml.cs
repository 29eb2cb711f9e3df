/*
 * A titlebar search field whose dropdown lists grouped results. Each text change runs Refresh,
 * which shows local matches from Index.Find at once and, when the index has a Remote source,
 * starts a 300 ms debounce timer. On the tick, UpdateViewAsync queries the remote source and
 * merges its groups between the local groups and the "*" groups. Show keeps Rows, the list's
 * ItemsSource and its selection in step, and Dismiss cancels pending work and clears everything.
 * The control's visibility follows Index.IsAvailable through a PropertyChanged subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Controls
{
    /// <summary>
    /// The shell-search field: a box in the titlebar whose dropdown lists
    /// matching destinations, keyboard-first. Local matches show at once;
    /// an optional remote source is queried after a short pause and its
    /// groups are merged in.
    /// </summary>
    public partial class ShellSearchBox : UserControl
    {
        public static readonly DependencyProperty IndexProperty =
            DependencyProperty.Register(nameof(Index), typeof(ShellSearchIndex),
                typeof(ShellSearchBox), new PropertyMetadata(null, OnIndexChanged));

        public static readonly DependencyProperty PlaceholderKeyProperty =
            DependencyProperty.Register(nameof(PlaceholderKey), typeof(string),
                typeof(ShellSearchBox), new PropertyMetadata(string.Empty, OnPlaceholderKeyChanged));

        static void OnPlaceholderKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (ShellSearchBox)d;
            // A null or empty key falls back to the common search text.
            var key = string.IsNullOrEmpty((string?)e.NewValue)
                ? LocKey.Common_Search
                : (string)e.NewValue;

            // Bind to Loc's [key] indexer.
            var binding = new Binding("[" + key + "]")
            {
                Source = LocalizationService.Instance,
                Mode = BindingMode.OneWay
            };
            // One binding feeds both the automation name and the visible hint, so screen readers
            // hear the same localized text the user sees.
            box.textbox.SetBinding(AutomationProperties.NameProperty, binding);
            box.HintText.SetBinding(TextBlock.TextProperty, binding);
        }

        public ShellSearchIndex? Index
        {
            get => (ShellSearchIndex?)GetValue(IndexProperty);
            set => SetValue(IndexProperty, value);
        }

        public string PlaceholderKey
        {
            get => (string)GetValue(PlaceholderKeyProperty);
            set => SetValue(PlaceholderKeyProperty, value);
        }

        /// <summary>
        /// Flattens groups into rows: a header for each group, then either a single note
        /// (restricted) or one Item row per item. For example, a group with Total 12 and 5 items
        /// gets a header formatted with its title and 7. A restricted group shows none of its
        /// items, even when it has some.
        /// </summary>
        public static IReadOnlyList<ShellSearchRow> RowsFor(IReadOnlyList<ShellSearchGroup> groups)
        {
            var loc = LocalizationService.Instance;
            var rows = new List<ShellSearchRow>();
            foreach (var group in groups)
            {
                var header = group.Total > group.Items.Count
                    ? loc.GetString(LocKey.Search_GroupMoreFmt,
                        new object[] { group.Title, group.Total - group.Items.Count })
                    : group.Title;

                rows.Add(new ShellSearchRow(ShellSearchRowKind.Header, header));

                if (group.Restricted)
                {
                    rows.Add(new ShellSearchRow(ShellSearchRowKind.Note, loc[LocKey.Search_RestrictedNote]));
                }
                else
                {
                    rows.AddRange(group.Items.Select(item => new ShellSearchRow(
                        ShellSearchRowKind.Item,
                        item.Title,
                        item.Subtitle,
                        item.Open)));
                }
            }
            return rows;
        }

        /// <summary>
        /// The handler is removed from the old index before it is added to the new one, so a
        /// replaced index no longer drives visibility. Sync applies the new state at once.
        /// </summary>
        static void OnIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (ShellSearchBox)d;
            if (e.OldValue is ShellSearchIndex old)
                old.PropertyChanged -= box.OnIndexPropertyChanged;
            if (e.NewValue is ShellSearchIndex updated)
                updated.PropertyChanged += box.OnIndexPropertyChanged;
            box.Sync();
        }

        void OnIndexPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ShellSearchIndex.IsAvailable))
                Sync();
        }

        /// <summary>
        /// With no index, or one that is unavailable, the control collapses and any pending search
        /// is cleared.
        /// </summary>
        void Sync()
        {
            var available = Index is { IsAvailable: true };
            Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            if (!available)
                Dismiss();
        }

        // Local matches right away; the remote query waits for the
        // debounce timer.
        void Refresh()
        {
            HintText.Visibility = string.IsNullOrEmpty(textbox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Cancelling and stopping here means each keystroke pushes the remote query back by
            // the full debounce interval.
            _CancellationTokenSource?.Cancel();
            _DebounceTimer.Stop();

            var index = Index;
            // Text shorter than two characters after Normalize shows an empty list, which also
            // closes the popup.
            if (index == null || ShellSearchIndex.Normalize(textbox.Text).Length < 2)
            {
                Show(Array.Empty<ShellSearchRow>());
                return;
            }

            var groups = index.Find(textbox.Text);
            var rows = RowsFor(groups).ToList();
            // The note goes on top when there are no groups or every group has key "*"; any "*"
            // groups are still listed below it.
            if (!groups.Any(g => g.Key != "*"))
                rows.Insert(0, new ShellSearchRow(ShellSearchRowKind.Note,
                    LocalizationService.Instance[LocKey.Search_NoMatches]));
            Show(rows);

            // Without a Remote source, the timer is never started.
            if (index.Remote != null)
                _DebounceTimer.Start();
        }

        async void OnTimerElapsed(object? sender, EventArgs e)
        {
            // Stopping makes each tick one-shot; the next keystroke restarts the timer through
            // Refresh.
            _DebounceTimer.Stop();
            await UpdateViewAsync().ConfigureAwait(true);
        }

        async Task UpdateViewAsync()
        {
            var index = Index;
            if (index?.Remote == null)
                return;

            // The text is captured before the await so that stale results can be detected
            // afterwards.
            string query = textbox.Text;

            _CancellationTokenSource?.Cancel();
            // The source is stored in the field so that Refresh, Dismiss or a later tick can
            // cancel this query.
            var cancellation = _CancellationTokenSource = new CancellationTokenSource();

            try
            {
                IReadOnlyList<ShellSearchGroup> rs = await index.Remote(query.Trim(), cancellation.Token).ConfigureAwait(true);

                // Results are dropped if the query was cancelled or the text changed during the
                // await, so they never overwrite rows for a newer query.
                if (cancellation.IsCancellationRequested || !string.Equals(query, textbox.Text, StringComparison.Ordinal))
                    return;

                // The order is local non-"*" groups, then remote groups, then "*" groups last. For
                // example, local A, B and "*" with remote R give A, B, R, "*".
                var rl = index.Find(query).Where(g => g.Key != "*");
                var rr = index.Find(query).Where(g => g.Key == "*");

                Show(RowsFor(rl.Concat(rs).Concat(rr).ToList()));
            }
            catch (OperationCanceledException)
            {
                // swallow
            }
            catch (System.Exception Exception)
            {
                // No-remote is the normal case; only
                // unexpected failures are worth a record.
                FailureFunnel.Record(Exception,
                    "IxveLor.Infrastructure",
                    "system search");
            }
        }

        void Show(IReadOnlyList<ShellSearchRow> rows)
        {
            // Rows must match ItemsSource, because MoveSelection indexes Rows with the list's
            // SelectedIndex.
            Rows = rows;
            results.ItemsSource = rows;
            // FindIndex returns -1 when no row is selectable, which clears the selection.
            results.SelectedIndex = rows.ToList().FindIndex(row => row.IsSelectable);
            // The popup opens only while the textbox holds keyboard focus, so results arriving
            // after focus has left do not pop it open.
            popup.IsOpen = rows.Count > 0 && textbox.IsKeyboardFocused;
        }

        IReadOnlyList<ShellSearchRow> _Rows;

        public IReadOnlyList<ShellSearchRow> Rows
        {
            get => _Rows;
            private set => _Rows = value;
        }

        // Keyboard entry point for the host: focuses the field, selects
        // its text and refreshes the dropdown.
        public void FocusInput()
        {
            // Focus requests are ignored while the control is collapsed.
            if (Visibility != Visibility.Visible)
            {
                return;
            }

            // Direct focus, in both senses: logical (Focus) and
            // keyboard (Keyboard.Focus).
            textbox.Focus();
            Keyboard.Focus(textbox);
            textbox.SelectAll();
            // SelectAll does not change the text, so TextChanged does not fire; Refresh is called
            // directly to show results for the existing text.
            Refresh();
        }

        private static readonly TimeSpan s_DebounceInterval = TimeSpan.FromMilliseconds(300);

        readonly DispatcherTimer _DebounceTimer;
        CancellationTokenSource? _CancellationTokenSource;

        public ShellSearchBox()
        {
            // Rows is set before anything else so that it is never null.
            Rows = Array.Empty<ShellSearchRow>();
            InitializeComponent();
            _DebounceTimer = new DispatcherTimer { Interval = s_DebounceInterval };
            _DebounceTimer.Tick += OnTimerElapsed;
            textbox.TextChanged += OnTextBoxTextChanged;
            textbox.PreviewKeyDown += OnTextBoxPreviewKeyDown;
            results.PreviewMouseLeftButtonUp += OnResultsPreviewMouseLeftButtonUp;
            // At construction Index is still null, so the control starts collapsed until an
            // available index is assigned.
            Sync();
        }

        void OnTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Handled in the preview phase so the textbox does not use Up, Down, Enter or Escape for
        /// its own editing. Enter is marked handled even when nothing is selected.
        /// </summary>
        void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                {
                    MoveSelection(1);
                    e.Handled = true;
                    break;
                }
                case Key.Up:
                {
                    MoveSelection(-1);
                    e.Handled = true;
                    break;
                }
                case Key.Enter:
                {
                    if (results.SelectedItem is ShellSearchRow row && row.IsSelectable)
                        Open(row);
                    e.Handled = true;
                    break;
                }
                case Key.Escape:
                {
                    // Escape empties the field and closes the dropdown, then drops keyboard focus.
                    Dismiss();
                    Keyboard.ClearFocus();
                    e.Handled = true;
                    break;
                }
            }
        }

        void OnResultsPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click on a header or note row also reaches Open, which ignores it because the row
            // is not selectable.
            if (AncestorItem(e.OriginalSource as DependencyObject)?.DataContext is ShellSearchRow row)
                Open(row);
        }

        // Mouse routing: walk up from the click origin to the list item
        // container; Header and Note rows simply carry no Open.
        static ListBoxItem? AncestorItem(DependencyObject? d)
        {
            while (d != null && d is not ListBoxItem)
                d = VisualTreeHelper.GetParent(d);
            return d as ListBoxItem;
        }

        // Step from the current selection, wrapping; selectable rows
        // only, so Down on "no matches" does nothing and never lands on
        // a header.
        void MoveSelection(int step)
        {
            var rows = Rows;
            var count = rows.Count;
            if (count == 0)
                return;

            var index = results.SelectedIndex;
            for (var i = 0; i < count; i++)
            {
                // Adding count keeps the index non-negative. With count 5, index 4 and step 1 it
                // wraps to 0; with no selection (-1) and step -1 it goes to 3. At most count steps
                // are tried, so the loop ends even if no row is selectable.
                index = (index + step + count) % count;
                if (rows[index].IsSelectable)
                {
                    results.SelectedIndex = index;
                    results.ScrollIntoView(rows[index]);
                    return;
                }
            }
        }

        void Open(ShellSearchRow row)
        {
            if (!row.IsSelectable || row.Open is null)
                return;
            // The dropdown is closed and the field emptied before the row's action runs, so
            // navigation starts from a cleared box.
            Dismiss();
            Keyboard.ClearFocus();
            row.Open();
        }

        /// <summary>
        /// Close the dropdown and empty the field, e.g. after opening an item.
        /// </summary>
        void Dismiss()
        {
            _CancellationTokenSource?.Cancel();
            _DebounceTimer?.Stop();
            popup.IsOpen = false;
            // Clearing the text raises TextChanged, which runs Refresh and shows an empty list
            // before Rows and ItemsSource are reset below.
            textbox.Text = string.Empty;
            Rows = Array.Empty<ShellSearchRow>();
            results.ItemsSource = null;
        }
    }
}
