/*
 * String names for reading an Autodesk bundle: the folder suffix, the PackageContents.xml file
 * with its root element, attribute and component entry names, the Contents folder, wildcards for
 * DLL and EXE files, and the 64-bit module subfolder inside Contents.
 */
namespace IxveLor.Infrastructure.Installation;

/// <summary>Имена в пакете Autodesk (<c>*.bundle</c> с <c>PackageContents.xml</c>).</summary>
public static class InstallationConstants
{
    public const string AutodeskXmlFile = "PackageContents.xml";
    public const string BundleFolderSuffix = ".bundle";
    public const string EmptyString = "";
    public const string DirectoryContents = "Contents";
    public const string GlobalDllWildcard = "*.dll";
    public const string GlobalExeWildcard = "*.exe";
    /// <summary>
    /// The XML names below are the package file's own element and attribute names, so they must
    /// match it exactly.
    /// </summary>
    public const string PackageXmlRootElement = "ApplicationPackage";
    public const string PackageXmlVersionAttribute = "AppVersion";
    public const string PackageXmlUpgradeCodeAttribute = "UpgradeCode";
    public const string PackageXmlProductCodeAttribute = "ProductCode";
    public const string PackageXmlNameAttribute = "Name";
    public const string PackageXmlComponentEntryElement = "ComponentEntry";
    public const string PackageXmlModuleNameAttribute = "ModuleName";
}

/// <summary>Подкаталоги пакетов поставщиков.</summary>
public static class LocalAppDataVendors
{
    /// <summary>Папка 64-разрядных модулей внутри <c>Contents</c> пакета.</summary>
    public const string AutodeskBundleSubpath = "Win64";
}
