namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// То, что известно сигнализации о месте и обстоятельствах ошибки.
/// </summary>
public interface ISignalContext
{
    /// <summary>Версия панели.</summary>
    string PanelBuild { get; }

    /// <summary>Панель собрана без подписи.</summary>
    bool IsUnsignedBuild { get; }

    /// <summary>Хеш идентификатора машины.</summary>
    string? MachineIdHash { get; }

    /// <summary>Строковый код продукта.</summary>
    string? ProductKey { get; }

    /// <summary>
    /// Host application name and version, both null when the error occurred outside a host.
    /// </summary>
    string? HostApp { get; }
    string? HostVersion { get; }

    /// <summary>
    /// Выпуск AutoCAD, в котором встретилась ошибка.
    /// </summary>
    string? HostReleaseCode { get; }

    /// <summary>
    /// Environment fields are never null, so every report carries them.
    /// </summary>
    string Os { get; }
    string DotNetVersion { get; }
    string Locale { get; }
    string ClientApp { get; }

    /// <summary>
    /// Есть ли связь в настоящий момент.
    /// </summary>
    bool IsOnline { get; }

    /// <summary>
    /// The API host is sent so that reports from different servers can be told apart.
    /// </summary>
    string ApiHost { get; }
}

/// <summary>
/// То, что журнал передаёт сигнализации.
/// </summary>
public interface ISignalSink
{
    /// <summary>
    /// Drafts are handed over as they are; LastReportId stays null until a report has an
    /// identifier.
    /// </summary>
    void Accept(SignalDraft draft);
    Guid? LastReportId { get; }
}
