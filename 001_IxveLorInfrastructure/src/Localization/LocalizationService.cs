using System.ComponentModel;
using System.Globalization;

namespace IxveLor.Infrastructure.Localization;

/// <summary>
/// Строки интерфейса по ключу на текущем языке. Ключ без текста даёт <c>[key]</c>; служба
/// никогда не бросает исключений. Смена языка оповещает привязки XAML к индексатору
/// (<c>Item[]</c>) и подписчиков <see cref="CultureChanged"/>.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    public const string DefaultCultureName = "ru-RU";

    public static LocalizationService Instance { get; } = new();

    private readonly object _lock = new();
    private readonly Dictionary<string, Dictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private CultureInfo _currentCulture = CultureInfo.GetCultureInfo(DefaultCultureName);

    private LocalizationService()
    {
        // Русская и английская таблицы (C#-словари InterfaceTexts) загружаются с первым обращением
        // к службе, то есть с самого старта панели и плагина, до выбора языка в настройках.
        AddStrings("ru", InterfaceTexts.Ru);
        AddStrings("en", InterfaceTexts.En);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? CultureChanged;

    public CultureInfo CurrentCulture
    {
        get { lock (_lock) return _currentCulture; }
    }

    /// <summary>Текст ключа на текущем языке или <c>[key]</c>, если текста нет.</summary>
    public string this[string key]
    {
        get
        {
            key ??= string.Empty;
            lock (_lock)
            {
                if (_tables.TryGetValue(_currentCulture.TwoLetterISOLanguageName, out var table) &&
                    table.TryGetValue(key, out var text) && text != null)
                {
                    return text;
                }
            }

            return "[" + key + "]";
        }
    }

    public string Text(string key) => this[key];

    /// <summary>
    /// Текст ключа, в который подставлены <paramref name="args"/>; при неверном формате
    /// возвращается текст без подстановки.
    /// </summary>
    public string GetString(string key, params object[] args)
    {
        var text = this[key];
        if (args == null || args.Length == 0)
        {
            return text;
        }

        try
        {
            return string.Format(CurrentCulture, text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>
    /// Переключает язык. Неизвестное имя культуры игнорируется; тот же язык не оповещает.
    /// </summary>
    public void SetCulture(string cultureName)
    {
        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(cultureName);
        }
        catch (Exception ex) when (ex is CultureNotFoundException or ArgumentNullException)
        {
            return;
        }

        lock (_lock)
        {
            if (culture.Name == _currentCulture.Name)
            {
                return;
            }

            _currentCulture = culture;
        }

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCulture)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Добавляет тексты языка (двухбуквенный код, например <c>ru</c>); повторный ключ заменяется.
    /// </summary>
    public void AddStrings(string language, IEnumerable<KeyValuePair<string, string>> strings)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(strings);
        lock (_lock)
        {
            if (!_tables.TryGetValue(language, out var table))
            {
                table = new Dictionary<string, string>(StringComparer.Ordinal);
                _tables[language] = table;
            }

            foreach (var pair in strings)
            {
                table[pair.Key] = pair.Value;
            }
        }

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
