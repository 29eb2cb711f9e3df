using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Индекс поиска в заголовке окна. Страницы публикуют свои группы строк по ключу
/// (повторная публикация заменяет группу); <see cref="Find"/> отбирает совпадения по
/// названию и подзаголовку и раскладывает их по группам в порядке публикации. Группа
/// действий (ключ <c>"*"</c>) идёт последней и предлагается на любой запрос.
/// </summary>
public sealed class ShellSearchIndex : INotifyPropertyChanged
{
    /// <summary>Ключ группы, которая отвечает на любой запрос.</summary>
    public const string CatchAllKey = "*";

    /// <summary>Сколько строк группы показывается; остальные учитываются в <see cref="ShellSearchGroup.Total"/>.</summary>
    public const int MaxItemsPerGroup = 5;

    private readonly object _gate = new();
    private readonly List<(string Key, string Title, IReadOnlyList<ShellSearchItem> Items)> _groups = new();
    private bool _isAvailable;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            if (_isAvailable == value) return;
            _isAvailable = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAvailable)));
        }
    }

    /// <summary>Удалённый источник групп, опрашиваемый после паузы ввода.</summary>
    public Func<string, CancellationToken, Task<IReadOnlyList<ShellSearchGroup>>>? Remote { get; set; }

    /// <summary>Заголовок группы действий.</summary>
    public string ActionsTitle { get; set; } = string.Empty;

    /// <summary>Действия на любой запрос (например, «искать в каталоге»).</summary>
    public Func<string, IEnumerable<ShellSearchItem>>? Actions { get; set; }

    /// <summary>Публикует (или заменяет) группу строк под ключом.</summary>
    public void Publish(string key, string title, IEnumerable<ShellSearchItem> items)
    {
        ArgumentNullException.ThrowIfNull(key);
        var list = (items ?? Enumerable.Empty<ShellSearchItem>()).Where(i => i != null).ToList();
        lock (_gate)
        {
            var at = _groups.FindIndex(g => g.Key == key);
            if (at >= 0)
                _groups[at] = (key, title ?? string.Empty, list);
            else
                _groups.Add((key, title ?? string.Empty, list));
        }
    }

    /// <summary>Убирает все опубликованные группы; действия остаются.</summary>
    public void Clear()
    {
        lock (_gate)
            _groups.Clear();
    }

    /// <summary>
    /// Нижний регистр, без диакритики, «ё» как «е», пробелы схлопнуты и обрезаны.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var sb = new StringBuilder(text.Length);
        var space = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                space = sb.Length > 0;
                continue;
            }
            if (space)
            {
                sb.Append(' ');
                space = false;
            }
            var lower = char.ToLowerInvariant(c);
            if (lower is >= '\u0400' and <= '\u04FF')
            {
                // Cyrillic keeps «й»; only «ё» folds to «е».
                sb.Append(lower == 'ё' ? 'е' : lower);
                continue;
            }
            foreach (var part in lower.ToString().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(part) != UnicodeCategory.NonSpacingMark)
                    sb.Append(part);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Группы с совпадениями: в каждой сначала строки, чьё название начинается с запроса, затем
    /// те, где запрос начинает слово названия, затем прочие совпадения названия, затем совпадения
    /// подзаголовка; не больше <see cref="MaxItemsPerGroup"/> строк. Пустой запрос не находит ничего.
    /// </summary>
    public IReadOnlyList<ShellSearchGroup> Find(string query)
    {
        var q = Normalize(query);
        var result = new List<ShellSearchGroup>();
        if (q.Length == 0)
            return result;

        List<(string Key, string Title, IReadOnlyList<ShellSearchItem> Items)> groups;
        lock (_gate)
            groups = _groups.ToList();

        foreach (var (key, title, items) in groups)
        {
            var ranked = items
                .Select((item, order) => (item, order, rank: Rank(item, q)))
                .Where(x => x.rank >= 0)
                .OrderBy(x => x.rank)
                .ThenBy(x => x.order)
                .Select(x => x.item)
                .ToList();
            if (ranked.Count == 0)
                continue;
            result.Add(new ShellSearchGroup(key, title, ranked.Take(MaxItemsPerGroup).ToList(), ranked.Count));
        }

        var actions = Actions?.Invoke(query.Trim())?.Where(i => i != null).ToList();
        if (actions is { Count: > 0 })
            result.Add(new ShellSearchGroup(CatchAllKey, ActionsTitle, actions, actions.Count));

        return result;
    }

    private static int Rank(ShellSearchItem item, string q)
    {
        var title = Normalize(item.Title);
        if (title.StartsWith(q, StringComparison.Ordinal))
            return 0;
        var at = title.IndexOf(q, StringComparison.Ordinal);
        if (at > 0)
            return title.Contains(" " + q, StringComparison.Ordinal) ? 1 : 2;
        return Normalize(item.Subtitle).Contains(q, StringComparison.Ordinal) ? 3 : -1;
    }
}
