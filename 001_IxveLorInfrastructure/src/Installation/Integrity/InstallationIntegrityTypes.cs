using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Plugin;
using Microsoft.Win32;
using System.Xml.Serialization;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>
/// Точка проверки целостности установки.
/// </summary>
public enum InstallationIntegrityPoint
{
    /// <summary>Каталог поставки.</summary>
    PlatformBundleDirectory = 1,

    /// <summary>Манифест поставки в каталоге.</summary>
    PlatformBundleManifest = 2,

    /// <summary>Манифест объявляет загрузчик.</summary>
    PlatformBundleManifestDeclaresLoader = 3,

    /// <summary>Установленная сборка расширения.</summary>
    PluginAssembly = 4,

    /// <summary>Поставка покрывает установленные хосты.</summary>
    PlatformBundleCoversInstalledHosts = 5,

    /// <summary>Доверенный путь AutoCAD к каталогу поставки.</summary>
    AutoCadTrustedPath = 6,

    /// <summary>Запись автозапуска панели.</summary>
    AutostartEntry = 7,

    /// <summary>Запись о каталоге установки панели.</summary>
    PanelInstallPathPointer = 8,

    /// <summary>Регистрация панели в списке установленных программ.</summary>
    PanelUninstallRegistration = 9,

    /// <summary>Версия поставки совпадает с версией панели.</summary>
    BundleVersionMatchesPanel = 10,

    /// <summary>Остаток отключённой поставки.</summary>
    DisabledBundleLeftover = 11,

    /// <summary>Чужая копия поставки.</summary>
    ForeignPlatformBundleCopy = 12,

    /// <summary>ProductCode для починки определяется.</summary>
    RepairProductCodeResolvable = 13,
}

/// <summary>Состояние точки проверки.</summary>
public enum InstallationIntegrityStatus
{
    /// <summary>Не проверялась.</summary>
    Unknown,

    /// <summary>В порядке.</summary>
    Ok,

    /// <summary>Нарушена.</summary>
    Broken,

    /// <summary>Не измерялась.</summary>
    NotMeasured,

    /// <summary>Отключена окружением проверки.</summary>
    DisabledByHarness,
}

/// <summary>
/// Исход починки установки.
/// </summary>
public enum InstallationRepairOutcome
{
    /// <summary>Неизвестно.</summary>
    Unknown,

    /// <summary>Починено.</summary>
    Repaired,

    /// <summary>Починено, нужен перезапуск.</summary>
    RepairedRestartRequired,

    /// <summary>Пользователь отказал в повышении прав.</summary>
    DeclinedElevation,

    /// <summary>Нет источника для починки.</summary>
    SourceMissing,

    /// <summary>Починка не удалась.</summary>
    Failed,

    /// <summary>Починка не выполнялась.</summary>
    NotAttempted,

    /// <summary>Починке мешает запущенный AutoCAD.</summary>
    BlockedAutoCadRunning,

    /// <summary>Починка запущена.</summary>
    Started
}

/// <summary>
/// Присутствие каталога.
/// </summary>
public enum DirectoryPresence
{
    /// <summary>Неизвестно.</summary>
    Unknown,

    /// <summary>Каталог есть.</summary>
    Present,

    /// <summary>Каталога нет.</summary>
    Absent,

    /// <summary>Нет доступа.</summary>
    AccessDenied,

    /// <summary>Нет родительского каталога.</summary>
    ParentMissing,

    /// <summary>Каталог не читается.</summary>
    Unreadable
}

/// <summary>Итог поиска собственной установки.</summary>
public enum OwnInstallationOutcome
{
    /// <summary>
    /// Unknown is the default; RegistryNotRead means the registry could not be read, not that
    /// nothing is installed.
    /// </summary>
    Unknown,
    Found,
    RegistryNotRead,
    NotInstalledHere,
    Ambiguous,
}

/// <summary>
/// Окружение, которое читает проверка целостности установки.
/// </summary>
public interface IInstallationIntegrityEnvironment
{
    /// <summary>
    /// Where the bundle is expected to be; this is checked for existence, not assumed to exist.
    /// </summary>
    string PlatformBundleDirectory { get; }

    /// <summary>
    /// Panel install directory, compared against the install-path pointer point.
    /// </summary>
    string PanelDirectory { get; }

    /// <summary>
    /// Compared with the bundle version for the version-match point.
    /// </summary>
    string PanelVersion { get; }

    /// <summary>
    /// Additional roots searched for foreign copies and leftovers of the bundle.
    /// </summary>
    IReadOnlyList<string> OtherBundleRoots { get; }

    /// <summary>
    /// Returns a reason rather than a bool, so access denied and a missing parent stay separate
    /// from Absent.
    /// </summary>
    DirectoryPresence ProbeDirectory(string path);

    /// <summary>
    /// Null means the directory could not be listed, which differs from false for an empty one.
    /// </summary>
    bool? DirectoryHasFiles(string path);

    /// <summary>
    /// Null when the file is missing or unreadable; callers treat that as a failed check, not as
    /// empty text.
    /// </summary>
    string? ReadText(string path);

    /// <summary>
    /// Returns an empty list when nothing matches the pattern.
    /// </summary>
    IReadOnlyList<string> FindFiles(string directory, string pattern);

    /// <summary>
    /// Null when the file has no version resource or cannot be read.
    /// </summary>
    string? FileVersionOf(string path);

    /// <summary>
    /// Reads only the current user's registry hive; null when the key or value is missing.
    /// </summary>
    string? ReadCurrentUserValue(string key, string valueName);

    /// <summary>
    /// Installed programs from our own product, used to resolve the ProductCode for repair.
    /// </summary>
    IReadOnlyList<InstalledProgram> OurInstalledPrograms { get; }

    /// <summary>
    /// Release codes of installed AutoCAD versions, checked against what the bundle covers.
    /// </summary>
    IReadOnlyList<string> InstalledAutoCadReleaseCodes { get; }

    /// <summary>
    /// Trusted paths per AutoCAD profile, so every profile is checked for the bundle directory.
    /// </summary>
    IReadOnlyList<TrustedPathsOfProfile> AutoCadTrustedPathProfiles { get; }
}
