namespace IxveLor.Infrastructure.Logging;

/// <summary>
/// Каталог, в который сборка записывает свои журналы, и семейство сборки.
/// </summary>
public static class LogDirectory
{
    /// <summary>
    /// Guards both _declared and _family, so Current, IsDeclared and Family never see a
    /// half-finished declaration.
    /// </summary>
    private static readonly object _lock = new();

    private static string Root => IxveLor.Infrastructure.SharedSettings.SharedPaths.LocalRoot;

    public static string Application { get; } = Path.Combine(Root, "Logs");

    public static string Unattributed { get; } = Path.Combine(Root, "Logs-unattributed");

    /// <summary>
    /// Объявленный каталог или <see cref="Unattributed"/>, если каталог не объявлен.
    /// </summary>
    public static string Current
    {
        // Until Declare runs, logs go to the unattributed folder rather than failing.
        get { lock (_lock) return _declared ?? Unattributed; }
    }

    public static bool IsDeclared
    {
        get { lock (_lock) return _declared != null; }
    }

    private static string? _declared;

    /// <summary>Объявляет каталог журналов приложения.</summary>
    public static void DeclareApplication()
    {
        Declare(Application);
    }

    /// <summary>
    /// Объявляет каталог журналов. Повторное объявление того же пути безвредно;
    /// объявление другого пути — ошибка.
    /// </summary>
    public static void Declare(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("Каталог журналов не может быть пустым.", nameof(directory));
        }

        lock (_lock)
        {
            // Comparison ignores case, so the same path in different casing counts as a repeat,
            // not a conflict.
            if (_declared != null &&
                !string.Equals(_declared, directory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Каталог журналов уже объявлен как «{_declared}» и не может быть заменён " +
                    $"на «{directory}».");
            }

            // On a repeat declaration this may overwrite with different casing of the same path.
            _declared = directory;
        }
    }

    private static string? _family;

    /// <summary>Объявленное семейство сборки или null.</summary>
    public static string? Family
    {
        get { lock (_lock) return _family; }
    }

    /// <summary>
    /// Объявляет каталог журналов приложения и семейство сборки. Семейство задаётся первым вызовом.
    /// </summary>
    public static void DeclareApplication(string family)
    {
        // Normalized before Declare so an invalid family throws without leaving the directory
        // declared.
        var normalized = NormalizeFamily(family);
        Declare(Application);
        lock (_lock)
        {
            // The first family wins; later calls with another family are ignored silently, not
            // rejected.
            _family ??= normalized;
        }
    }

    /// <summary>
    /// Оставляет в имени семейства только строчные ASCII-буквы и цифры; первым символом должна быть буква.
    /// </summary>
    public static string NormalizeFamily(string family)
    {
        if (string.IsNullOrWhiteSpace(family))
        {
            throw new ArgumentException("Семейство журнала не может быть пустым.", nameof(family));
        }

        // Lowercasing before filtering keeps only a-z and 0-9; for example " Plug-In 2 " becomes
        // "plugin2".
        var filtered = family.Trim().ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray();
        if (filtered.Length == 0)
        {
            throw new ArgumentException(
                $"Семейство журнала «{family}» не содержит букв и цифр.", nameof(family));
        }

        // A family such as "2app" is rejected even though its characters are valid.
        if (char.IsDigit(filtered[0]))
        {
            throw new ArgumentException(
                $"Семейство журнала «{family}» не может начинаться с цифры.", nameof(family));
        }

        return new string(filtered);
    }
}
