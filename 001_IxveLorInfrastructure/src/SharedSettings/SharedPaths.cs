using System.Security.Cryptography;
using System.Text;

namespace IxveLor.Infrastructure.SharedSettings;

/// <summary>
/// Общие каталоги панели и плагина. Переменная окружения <c>IXVELOR_DATA_DIR</c> (непустая)
/// переносит все данные в отдельный каталог: такой экземпляр изолирован, и его mutex и каналы
/// получают свой суффикс.
/// </summary>
public static class SharedPaths
{
    public const string DataDirEnvVar = "IXVELOR_DATA_DIR";

    /// <summary>Суффикс временного файла рядом с заменяемым.</summary>
    public const string TempFileSuffix = ".tmp";

    /// <summary>Префикс имён mutex приложения (в пределах сеанса пользователя).</summary>
    public const string AppMutexPrefix = @"Local\IxveLor.";

    private static string? DataDirOverride
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(DataDirEnvVar);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    /// <summary>Задан ли отдельный каталог данных.</summary>
    public static bool IsIsolated => DataDirOverride != null;

    /// <summary>Корень локальных данных: <c>IXVELOR_DATA_DIR</c> или <c>%LOCALAPPDATA%\IxveLor</c>.</summary>
    public static string LocalRoot => DataDirOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxveLor");

    /// <summary>Базовый каталог общих данных.</summary>
    public static string Base => LocalRoot;

    /// <summary>Каталог файлов сессии и токенов.</summary>
    public static string Security => Path.Combine(Base, "Security");

    public static string CacheDirectoryPath => Path.Combine(LocalRoot, "Cache");

    /// <summary>
    /// Пусто для обычной установки; для изолированной — короткий хеш каталога данных, чтобы её
    /// mutex и каналы не пересекались с основной.
    /// </summary>
    public static string InstanceSuffix
    {
        get
        {
            var dir = DataDirOverride;
            if (dir == null)
            {
                return string.Empty;
            }

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(dir.TrimEnd('\\', '/').ToLowerInvariant()));
            return "." + Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
        }
    }

    public static string GetLastLoginFile(string appName) =>
        Path.Combine(Security, "lastlogin." + appName.ToLowerInvariant() + ".dat");

    public static string GetAccountDataDir(string accountId) =>
        Path.Combine(Base, "Accounts", accountId);
}
