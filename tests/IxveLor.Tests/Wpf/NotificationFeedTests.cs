/*
 * Tests drive NotificationFeed against an in-memory subclass of UserNotificationsApiClient:
 * opening and paging the list, marking items read at once and rolling back when the server
 * refuses, following a notification's target, and handling offline, a missing route and reset. The
 * feed's second constructor argument is a delegate it consults for whether it is online.
 * FakeClient's public fields let each test switch the reply status and refusal between calls.
 */
using IxveLor.Contracts.Notifications;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Wpf.Bell;
using Xunit;

namespace IxveLor.Tests.Wpf;

public class NotificationFeedTests
{
    /// <summary>The server's notifications in memory, newest first.</summary>
    private sealed class FakeClient : UserNotificationsApiClient
    {
        /// <summary>
        /// Items are listed newest first, since each one is created a minute earlier than the one
        /// before.
        /// </summary>
        public readonly List<UserNotificationDto> Stored = new();
        public int Status = 200;
        public bool RefuseMarkRead;

        /// <summary>
        /// The base receives a real client pointed at a local port with a one-second timeout. The
        /// overrides below answer from Stored without calling the base.
        /// </summary>
        public FakeClient(int count)
            : base(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = "http://127.0.0.1:1", TimeoutSeconds = 1 }))
        {
            // Only item 0 targets Subscription. Even indexes are unread, so N items leave
            // ceil(N/2) unread; for example, 3 items leave indexes 0 and 2 unread.
            for (var i = 0; i < count; i++)
                Stored.Add(new UserNotificationDto
                {
                    Id = Guid.NewGuid(),
                    Kind = UserNotificationKind.TillParked,
                    Target = i == 0 ? UserNotificationTarget.Subscription : UserNotificationTarget.None,
                    CreatedAt = DateTime.UtcNow.AddMinutes(-i),
                    IsRead = i % 2 == 1,
                    Facts = new Dictionary<string, string> { ["Till"] = "T" + i },
                });
        }

        /// <summary>
        /// Any Status other than 200 gives a failed reply with that status code and no data.
        /// </summary>
        private ApiResponse<T> Reply<T>(T data) => Status == 200
            ? new ApiResponse<T> { IsSuccess = true, StatusCode = 200, Data = data }
            : new ApiResponse<T> { IsSuccess = false, StatusCode = Status };

        public override Task<ApiResponse<UserNotificationCountDto>> GetUnreadCountAsync(CancellationToken ct = default)
            => Task.FromResult(Reply(new UserNotificationCountDto { Unread = Stored.Count(n => !n.IsRead) }));

        /// <summary>
        /// Each item is copied, so read flags the feed sets on its own items never reach Stored;
        /// only MarkReadAsync changes Stored.
        /// </summary>
        public override Task<ApiResponse<List<UserNotificationDto>>> GetNotificationsAsync(int take = 20, CancellationToken ct = default)
            => Task.FromResult(Reply(Stored.Take(take).Select(n => new UserNotificationDto
            {
                Id = n.Id, Kind = n.Kind, Target = n.Target, CreatedAt = n.CreatedAt, IsRead = n.IsRead, Facts = n.Facts,
            }).ToList()));

        /// <summary>
        /// A refusal answers 500 whatever Status holds, and leaves Stored unchanged.
        /// </summary>
        public override Task<ApiResponse<object>> MarkReadAsync(Guid notificationId, CancellationToken ct = default)
        {
            if (RefuseMarkRead)
                return Task.FromResult(new ApiResponse<object> { IsSuccess = false, StatusCode = 500 });
            Stored.Single(n => n.Id == notificationId).IsRead = true;
            return Task.FromResult(Reply<object>(null!));
        }

        public override Task<ApiResponse<object>> MarkAllReadAsync(CancellationToken ct = default)
        {
            Stored.ForEach(n => n.IsRead = true);
            return Task.FromResult(Reply<object>(null!));
        }
    }

    [Fact]
    public async Task Open_loads_the_first_page_and_load_more_appends_the_rest_once()
    {
        var client = new FakeClient(NotificationFeed.PageSize + 5);
        var feed = new NotificationFeed(client, () => true);

        await feed.OpenAsync();
        Assert.Equal(NotificationFeed.PageSize, feed.Items.Count);
        Assert.True(feed.HasMore);
        Assert.Equal(BellListState.Ready, feed.ListState);
        Assert.Equal(13, feed.UnreadCount);
        Assert.False(string.IsNullOrEmpty(feed.Items[0].Title));

        // The second page must continue from the first without duplicates, and must end the list.
        await feed.LoadMoreAsync();
        Assert.Equal(client.Stored.Select(n => n.Id), feed.Items.Select(i => i.Id));
        Assert.False(feed.HasMore);
    }

    [Fact]
    public async Task Activate_marks_read_at_once_undoes_a_refusal_and_follows_the_target()
    {
        var client = new FakeClient(3);
        var feed = new NotificationFeed(client, () => true);
        await feed.OpenAsync();
        var targets = new List<UserNotificationTarget>();
        feed.TargetRequested += (_, target) => targets.Add(target);

        // The fake returns completed tasks, so Activate's effects can be checked without awaiting
        // it. Item 2 is unread; the refused mark is undone, which leaves the count at 2.
        client.RefuseMarkRead = true;
        feed.Activate(feed.Items[2]);
        Assert.False(feed.Items[2].IsRead);
        Assert.Equal(2, feed.UnreadCount);

        client.RefuseMarkRead = false;
        // Only item 0's Subscription target is raised. Item 2's None target adds nothing to
        // targets.
        feed.Activate(feed.Items[0]);
        Assert.True(feed.Items[0].IsRead);
        Assert.True(client.Stored[0].IsRead);
        Assert.Equal(1, feed.UnreadCount);
        Assert.Equal(new[] { UserNotificationTarget.Subscription }, targets);

        await feed.MarkAllReadAsync();
        Assert.All(feed.Items, i => Assert.True(i.IsRead));
        Assert.Equal(0, feed.UnreadCount);
    }

    [Fact]
    public async Task Offline_missing_route_and_reset()
    {
        var online = false;
        var client = new FakeClient(2);
        // While online is false, both opening and refreshing the count fail without any call being
        // answered.
        var feed = new NotificationFeed(client, () => online);

        await feed.OpenAsync();
        Assert.Equal(BellListState.Failed, feed.ListState);
        Assert.False(await feed.RefreshCountAsync());

        online = true;
        // A 404 reply is kept as IsRouteMissing rather than treated as an ordinary failure.
        client.Status = 404;
        Assert.False(await feed.RefreshCountAsync());
        Assert.True(feed.IsRouteMissing);

        client.Status = 200;
        var resets = 0;
        feed.WasReset += (_, _) => resets++;
        // Reset clears the items and the missing-route flag, raises WasReset once and reloads the
        // count: one of two items is unread.
        Assert.True(await feed.ResetAsync());
        Assert.Equal(1, resets);
        Assert.False(feed.IsRouteMissing);
        Assert.Empty(feed.Items);
        Assert.Equal(1, feed.UnreadCount);

        client.Stored.Clear();
        // An empty server list gives the Empty state, not Failed.
        await feed.OpenAsync();
        Assert.Equal(BellListState.Empty, feed.ListState);
    }
}
