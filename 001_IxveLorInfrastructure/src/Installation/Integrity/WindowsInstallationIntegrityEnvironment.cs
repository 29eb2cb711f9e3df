/*
 * Reads Windows state for integrity checks without changing anything: the Panel's own directory
 * and version, bundle roots, directory presence, file contents and versions, current-user registry
 * values, installed IxveLor products, AutoCAD release codes and trusted-path profiles. Expected
 * failures become a value instead of an exception. For example, a null installed-program list
 * means the product registry could not be read, and OwnInstallationLookup.Resolve reports that as
 * RegistryNotRead. The members share no mutable state apart from the logger, which only the
 * product detector receives, so they can be called in any order.
 */
namespace IxveLor.Infrastructure.Installation.Integrity;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Plugin;
using Microsoft.Win32;

/// <summary>
/// <see cref="IInstallationIntegrityEnvironment"/>'ın Windows üzeri gerçek uygulaması.
/// </summary>
/// <remarks>
/// <para>
/// Tüm sorgular <b>okumadır</b>: bu sınıf diskte ya da defterde hiçbir şey değiştirmez.
/// </para>
/// <para>
/// Beklenen sorgu istisnaları dışarı taşınmaz; yerine <c>null</c>, boş liste ya da
/// <see cref="DirectoryPresence.Unreadable"/> gibi bir değer döner.
/// </para>
/// </remarks>
public sealed class WindowsInstallationIntegrityEnvironment : IInstallationIntegrityEnvironment
{
    /// <summary>
    /// Only OurInstalledPrograms uses it, by passing it to the MSI registry detector.
    /// </summary>
    private readonly ILogger logger;
    public WindowsInstallationIntegrityEnvironment(ILogger logger)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string PlatformBundleDirectory => AutodeskBundlePaths.PlatformBundle;

    public string PanelDirectory => AppContext.BaseDirectory;

    public string? PanelVersion
    {
        get
        {
            try
            {
                // Null at any step, such as no entry assembly, also yields null; any exception is
                // swallowed here, not only the recoverable kinds.
                return Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Platformun kendi kökü dışında kalan bundle kökleri, yinelenenler olmadan.
    /// </summary>
    public IReadOnlyList<string> OtherBundleRoots
    {
        get
        {
            try
            {
                // Roots are compared by normalized full path, so a trailing separator or relative
                // form of the platform root is still excluded.
                string excluded = FullPath(AutodeskBundlePaths.PlatformRoot);
                // Distinct compares the raw root strings case-insensitively, not their normalized
                // forms.
                return AutodeskBundlePaths.AllScanRoots
                    .Where(r => !string.Equals(FullPath(r), excluded, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }
    }

    public DirectoryPresence ProbeDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return DirectoryPresence.Unreadable;
        }

        // An exception from the existence check makes the state Unreadable, because it cannot be
        // told apart from absence.
        try
        {
            if (Directory.Exists(path))
            {
                return DirectoryPresence.Present;
            }
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return DirectoryPresence.Unreadable;
        }

        // Dizin yoksa ebeveyni okunarak yokluk, erişim reddi ve eksik ebeveyn birbirinden ayrılır.
        string? parent;
        try
        {
            // Trailing separators are trimmed first; otherwise GetDirectoryName of a path like
            // C:\a\b\ would return C:\a\b rather than C:\a.
            parent = Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return DirectoryPresence.Unreadable;
        }

        // A root such as C:\ has no parent, so it is reported Absent without further probing.
        if (string.IsNullOrEmpty(parent))
        {
            return DirectoryPresence.Absent;
        }

        try
        {
            // Reading the parent only classifies why the directory is missing: a readable parent
            // gives Absent whether or not it has entries, access errors give AccessDenied, and a
            // missing parent gives ParentMissing.
            foreach (string entry in Directory.EnumerateFileSystemEntries(parent))
            {
                return DirectoryPresence.Absent;
            }
            return DirectoryPresence.Absent;
        }
        catch (UnauthorizedAccessException)
        {
            return DirectoryPresence.AccessDenied;
        }
        catch (System.Security.SecurityException)
        {
            return DirectoryPresence.AccessDenied;
        }
        catch (DirectoryNotFoundException)
        {
            return DirectoryPresence.ParentMissing;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return DirectoryPresence.Unreadable;
        }
    }

    /// <summary>
    /// Dizinde ya da alt dizinlerinde en az bir dosya var mı; numaratör ilk kayıtta durur.
    /// </summary>
    /// <remarks>
    /// Dizin yoksa <c>false</c>, okunamıyorsa <c>null</c> döner.
    /// </remarks>
    public bool? DirectoryHasFiles(string path)
    {
        try
        {
            // Any() stops at the first file found, so a large tree is not fully walked; a null or
            // invalid path raises ArgumentException and yields null.
            return Directory.EnumerateFiles(path, searchPattern: "*", SearchOption.AllDirectories).Any();
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return null;
        }
    }

    public string? ReadText(string path)
    {
        try
        {
            // A missing file and an unreadable file both give null, so callers cannot tell them
            // apart here.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return null;
        }
    }

    public IReadOnlyList<string>? FindFiles(string directory, string pattern)
    {
        try
        {
            // A missing directory gives an empty list, while a failed enumeration gives null; the
            // whole tree is listed eagerly, so errors surface inside this try.
            return Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories).ToList()
                : Array.Empty<string>();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return null;
        }
    }

    public string? FileVersionOf(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var info = FileVersionInfo.GetVersionInfo(path);
            if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0 && info.FilePrivatePart == 0)
            {
                return null;
            }

            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return null;
        }
    }

    public string? ReadCurrentUserValue(string key, string valueName)
    {
        try
        {
            using var registryKey = Registry.CurrentUser.OpenSubKey(key);
            // A value that is not a string, such as a DWORD, also yields null.
            return registryKey?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException
            or IOException)
        {
            return null;
        }
    }

    public IReadOnlyList<InstalledProgram>? OurInstalledPrograms
    {
        get
        {
            try
            {
                // Each detected product is reduced to its install location, product code and
                // display version.
                return new MsiRegistryDetector(logger).FindAllIxveLorProducts()
                    .Select(p => new InstalledProgram(p.InstallLocation, p.ProductCode, p.DisplayVersion))
                    .ToList();
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                or UnauthorizedAccessException
                or IOException)
            {
                return null;
            }
        }
    }

    public IReadOnlyList<string>? InstalledAutoCadReleaseCodes
    {
        get
        {
            try
            {
                return EnvironmentSnapshotCollector.ReadInstalledHostsCore()
                    .Select(h => h.ReleaseCode)
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                or UnauthorizedAccessException
                or IOException)
            {
                return null;
            }
        }
    }

    public IReadOnlyList<TrustedPathsOfProfile>? AutoCadTrustedPathProfiles
    {
        get
        {
            // Unlike the other queries, this one does not catch exceptions here.
            return AutoCadTrustedPathService.ReadTrustedPaths(null);
        }
    }

    private static string FullPath(string path)
    {
        try
        {
            // If the path cannot be normalized, the raw input is returned so that the comparison
            // in OtherBundleRoots still runs.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>
    /// ArgumentException also covers ArgumentNullException, so a null path becomes a failure value
    /// instead of a thrown exception.
    /// </summary>
    private static bool IsRecoverable(Exception ex)
        => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException;
}
