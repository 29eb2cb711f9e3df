using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// Подгружает ленту продаж по страницам с кнопки. Смена фильтра сбрасывает всё и
/// начинает заново. Учёт строк и страниц — под замком.
/// </summary>
public sealed class SalesPager
{
    /// <summary>Размер запрашиваемой страницы.</summary>
    public const int ChunkSize = 100;

    /// <summary>Сколько новых строк продаж достаточно за одно нажатие.</summary>
    public const int WantRows = 25;

    /// <summary>Страниц за нажатие, не больше.</summary>
    public const int MaxRequestsPerLoad = 8;

    private readonly object _gate = new();
    private readonly List<StudioTransactionResponseDto> _rows = new();
    private readonly HashSet<Guid> _ids = new();
    private int _epoch;
    private int _nextPage = 1;
    private int _servedEpoch = -1;
    private bool _hasMore = true;
    private bool _hasLoaded;
    private string? _failure;

    public IReadOnlyList<StudioTransactionResponseDto> Rows
    {
        // Returns a copy so callers can enumerate while a load adds rows.
        get { lock (_gate) return _rows.ToArray(); }
    }

    public bool HasMore
    {
        get { lock (_gate) return _hasMore; }
    }

    /// <summary>Был ли хоть один ответ после сброса.</summary>
    public bool HasLoaded
    {
        get { lock (_gate) return _hasLoaded; }
    }

    /// <summary>Текст отказа последней страницы.</summary>
    public string? Failure
    {
        get { lock (_gate) return _failure; }
    }

    /// <summary>Сбрасывает всё загруженное: смена фильтра начинает заново.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _epoch++;
            _rows.Clear();
            _ids.Clear();
            _nextPage = 1;
            _hasMore = true;
            _hasLoaded = false;
            _failure = null;
        }
    }

    /// <summary>
    /// Подгружает страницы, пока не наберётся <see cref="WantRows"/> новых продаж,
    /// не кончатся страницы или не будет сделано <see cref="MaxRequestsPerLoad"/> запросов.
    /// False — страница не загрузилась, текст отказа в <see cref="Failure"/>.
    /// </summary>
    public async Task<bool> LoadMoreAsync(
        Func<int, int, CancellationToken, Task<DeveloperResult<PagedTransactionsResult>>> fetch,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fetch);

        int epoch;
        lock (_gate)
        {
            // Загрузка для этого сброса уже идёт.
            if (_servedEpoch == _epoch) return true;
            epoch = _epoch;
            // Marks this reset as being served so a second call for the same reset returns at once
            // instead of fetching the same pages twice.
            _servedEpoch = epoch;
            _failure = null;
        }

        try
        {
            var added = 0;
            for (var request = 0; request < MaxRequestsPerLoad; request++)
            {
                int page;
                lock (_gate)
                {
                    // A Reset during the previous page ends this load quietly, returning true so
                    // no failure is shown for an abandoned filter.
                    if (_epoch != epoch) return true; // фильтр сменили
                    // The added count checks only between pages, so one page may push well past
                    // WantRows.
                    if (!_hasMore || added >= WantRows) break;
                    page = _nextPage;
                }

                var result = await fetch(page, ChunkSize, ct).ConfigureAwait(false);

                lock (_gate)
                {
                    // The filter may have changed while awaiting; results for the old filter are
                    // dropped and never touch the new rows.
                    if (_epoch != epoch) return true;
                    if (!result.IsSuccess || result.Data is null)
                    {
                        // Falls back from message to code to a localized generic text, so Failure
                        // is never null after a failed page.
                        _failure = result.ErrorMessage ?? result.ErrorCode ?? LocalizationService.Instance.Text("err.unknown");
                        return false;
                    }

                    // Only sales count toward WantRows, and a TransactionId already seen on an
                    // earlier page is skipped, so page shifts cannot duplicate rows.
                    foreach (var row in result.Data.Items)
                        if (DeveloperMoney.IsSale(row.Status) && _ids.Add(row.TransactionId))
                        {
                            _rows.Add(row);
                            added++;
                        }

                    _hasLoaded = true;
                    // Page N covers rows up to N*ChunkSize; the long cast keeps the product from
                    // overflowing int. With TotalCount 250, page 3 gives 300 < 250 false, so
                    // paging stops.
                    _hasMore = _nextPage * (long)ChunkSize < result.Data.TotalCount;
                    _nextPage++;
                }
            }
            return true;
        }
        finally
        {
            // Clears the mark only if no Reset happened meanwhile; a newer load owns the slot
            // otherwise and must not be released.
            lock (_gate) if (_servedEpoch == epoch) _servedEpoch = -1;
        }
    }
}

/// <summary>Кто из ролей студии может управлять ключами API.</summary>
public static class StudioApiKeysAccess
{
    private static readonly string[] ManagerRoles = { "owner", "admin" };

    /// <summary>
    /// Role names match case-insensitively; a null role matches nothing.
    /// </summary>
    public static bool CanManage(string studioRole)
        => Array.Exists(ManagerRoles, role => string.Equals(role, studioRole, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Даты подписок по московскому времени (UTC+3).</summary>
public static class SubscriptionDates
{
    private static readonly TimeSpan MoscowOffset = TimeSpan.FromHours(3);

    /// <summary>
    /// Local times go to UTC first; Utc and Unspecified values are taken as UTC. The result is
    /// Unspecified because it is neither UTC nor local.
    /// </summary>
    public static DateTime ToMoscow(DateTime value)
        => DateTime.SpecifyKind(
            (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value) + MoscowOffset,
            DateTimeKind.Unspecified);

    /// <summary>Последняя секунда московских суток, в UTC.</summary>
    public static DateTime EndOfMoscowDayUtc(DateTime moscowDate)
        => DateTime.SpecifyKind(moscowDate.Date.AddDays(1).AddSeconds(-1) - MoscowOffset, DateTimeKind.Utc);

    public static string MoscowDate(DateTime value)
        => ToMoscow(value).ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) + " " + MoscowMark;

    public static string MoscowShortDate(this DateTime value)
        => ToMoscow(value).ToString("dd.MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the current culture, unlike the fixed date formats above, so month names in custom
    /// formats follow the UI language.
    /// </summary>
    public static string MoscowDateTime(DateTime value, string format = "dd.MM.yyyy HH:mm")
        => ToMoscow(value).ToString(format, System.Globalization.CultureInfo.CurrentCulture) + " " + MoscowMark;

    public static string MoscowMark => LocalizationService.Instance["SubscMoscowMark"];
}
