using System;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>Одна запись в разделе реестра uninstall.</summary>
/// <param name="InstallLocation">Папка установки.</param>
/// <param name="ProductCode">Код продукта (ProductCode) из записи реестра.</param>
/// <param name="DisplayVersion">Значение DisplayVersion в записи реестра, если оно есть.</param>
public sealed record InstalledProgram(
    string InstallLocation,
    Guid ProductCode,
    string? DisplayVersion = null);
