using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IxveLor.Contracts.Notifications;
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Wpf.Bell;

/// <summary>What the bell's list shows instead of (or with) its items.</summary>
public enum BellListState
{
    /// <summary>The list holds what was loaded; no status line.</summary>
    Ready,
    Loading,
    Empty,
    Failed
}

/// <summary>
/// The bell's feed over <see cref="UserNotificationsApiClient"/>: the unread count the poller
/// refreshes, the newest notifications loaded when the bell opens (more on request), and read
/// state. An item is marked read at once when activated and put back if the server refuses; a
/// route the server does not have (404) hides the bell.
/// </summary>
public sealed class NotificationFeed : INotifyPropertyChanged
{
    /// <summary>Notifications fetched per page.</summary>
    public const int PageSize = 20;

    private readonly UserNotificationsApiClient _client;
    private readonly Func<bool> _isOnline;
    private int? _unreadCount;
    private BellListState _listState;
    private bool _hasMore;
    private bool _isRouteMissing;
    private int _generation;

    public NotificationFeed(UserNotificationsApiClient client, Func<bool> isOnline)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _isOnline = isOnline ?? throw new ArgumentNullException(nameof(isOnline));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after <see cref="ResetAsync"/> dropped everything (account change).</summary>
    public event EventHandler? WasReset;

    /// <summary>Raised when an activated item leads somewhere.</summary>
    public event EventHandler<UserNotificationTarget>? TargetRequested;

    public bool IsOnline => _isOnline();

    /// <summary>The server has no notification routes; the bell hides.</summary>
    public bool IsRouteMissing
    {
        get => _isRouteMissing;
        private set => Set(ref _isRouteMissing, value);
    }

    /// <summary>Unread notifications; <c>null</c> until the server has answered.</summary>
    public int? UnreadCount
    {
        get => _unreadCount;
        private set => Set(ref _unreadCount, value);
    }

    public BellListState ListState
    {
        get => _listState;
        private set => Set(ref _listState, value);
    }

    public ObservableCollection<BellItem> Items { get; } = new();

    /// <summary>The last page came back full, so older notifications may follow.</summary>
    public bool HasMore
    {
        get => _hasMore;
        private set => Set(ref _hasMore, value);
    }

    /// <summary>Asks the server for the unread count; <c>false</c> when offline or refused.</summary>
    public async Task<bool> RefreshCountAsync()
    {
        if (!IsOnline || IsRouteMissing)
            return false;
        var generation = _generation;
        var response = await _client.GetUnreadCountAsync().ConfigureAwait(true);
        if (generation != _generation || !Accept(response))
            return false;
        UnreadCount = Math.Max(0, response.Data!.Unread);
        return true;
    }

    /// <summary>Loads the first page when the bell opens; the count is refreshed with it.</summary>
    public async Task OpenAsync()
    {
        if (!IsOnline)
        {
            if (Items.Count == 0)
                ListState = BellListState.Failed;
            return;
        }

        var generation = _generation;
        if (Items.Count == 0)
            ListState = BellListState.Loading;
        var response = await _client.GetNotificationsAsync(PageSize).ConfigureAwait(true);
        if (generation != _generation)
            return;
        if (!Accept(response))
        {
            ListState = Items.Count == 0 ? BellListState.Failed : BellListState.Ready;
            return;
        }

        Items.Clear();
        foreach (var dto in response.Data!)
            Items.Add(ToItem(dto));
        HasMore = response.Data!.Count >= PageSize;
        ListState = Items.Count == 0 ? BellListState.Empty : BellListState.Ready;
        await RefreshCountAsync().ConfigureAwait(true);
    }

    /// <summary>Fetches one more page and appends the notifications not already listed.</summary>
    public async Task LoadMoreAsync()
    {
        if (!IsOnline || !HasMore)
            return;
        var generation = _generation;
        var take = Items.Count + PageSize;
        var response = await _client.GetNotificationsAsync(take).ConfigureAwait(true);
        if (generation != _generation || !Accept(response))
            return;

        var known = Items.Select(i => i.Id).ToHashSet();
        foreach (var dto in response.Data!.Where(d => known.Add(d.Id)))
            Items.Add(ToItem(dto));
        HasMore = response.Data!.Count >= take;
        ListState = Items.Count == 0 ? BellListState.Empty : BellListState.Ready;
    }

    /// <summary>Marks the item read (at once, undone if the server refuses) and follows its target.</summary>
    public void Activate(BellItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsRead && IsOnline)
            _ = MarkReadAsync(item);
        if (item.Target != UserNotificationTarget.None)
            TargetRequested?.Invoke(this, item.Target);
    }

    private async Task MarkReadAsync(BellItem item)
    {
        var generation = _generation;
        item.IsRead = true;
        if (UnreadCount is > 0)
            UnreadCount--;
        try
        {
            var response = await _client.MarkReadAsync(item.Id).ConfigureAwait(true);
            if (generation != _generation || Accept(response))
                return;
        }
        catch (Exception ex)
        {
            Logging.LoggerFactory.Default.CreateLogger("ShellBell").Warning("MarkRead failed", ex);
            if (generation != _generation)
                return;
        }

        item.IsRead = false;
        if (UnreadCount is { } count)
            UnreadCount = count + 1;
    }

    /// <summary>Marks every notification read once the server agrees.</summary>
    public async Task MarkAllReadAsync()
    {
        if (!IsOnline)
            return;
        var generation = _generation;
        var response = await _client.MarkAllReadAsync().ConfigureAwait(true);
        if (generation != _generation || !Accept(response))
            return;
        foreach (var item in Items)
            item.IsRead = true;
        UnreadCount = 0;
    }

    /// <summary>Drops the list and the count (another account) and asks for the new count.</summary>
    public Task<bool> ResetAsync()
    {
        _generation++;
        Items.Clear();
        HasMore = false;
        UnreadCount = null;
        IsRouteMissing = false;
        ListState = BellListState.Ready;
        WasReset?.Invoke(this, EventArgs.Empty);
        return RefreshCountAsync();
    }

    private bool Accept<T>(ApiResponse<T> response)
    {
        if (response.StatusCode == 404)
            IsRouteMissing = true;
        return response.IsSuccess && (response.Data != null || typeof(T) == typeof(object));
    }

    private static BellItem ToItem(UserNotificationDto dto)
    {
        var lines = NotificationText.For(dto.Kind, dto.Facts);
        return new BellItem(dto.Id, dto.Kind, dto.Severity, dto.Target, dto.CreatedAt,
            lines.Title, string.IsNullOrEmpty(lines.Subtitle) ? null : lines.Subtitle)
        {
            IsRead = dto.IsRead
        };
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
