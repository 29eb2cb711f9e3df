using IxveLor.Infrastructure.Installation;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>
/// Запросы к установщику Windows.
/// </summary>
public interface IMsiInstallerQuery
{
    /// <summary>
    /// Свойство установленного продукта.</summary>
    string? ProductProperty(Guid productCode, string property);

    /// <summary>
    /// <c>PackageCode</c> пакета MSI.
    /// </summary>
    string? PackageCodeOf(string msiPath);
}

/// <summary>
/// Запуск починки через установщик Windows.
/// </summary>
public interface IMsiRepairRunner
{
    /// <summary>
    /// Запускает починку продукта из пакета.
    /// </summary>
    bool Start(Guid productCode, string packagePath);
}
