/*
 * Appends startup banners and failure reports as timestamped lines to a per-day log file. The
 * directory comes from an explicit log-directory variable, or else from a subfolder of the data
 * directory. Every host and runtime value is read through Captured, so an unreadable value becomes
 * fallback text instead of an exception. Each line is assembled outside the lock and appended
 * inside it. WriteTo swallows every failure, so none of the public writers throw an I/O failure
 * into the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using App.ErrorReporting;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace IxveLor.AutoCAD.Plugin.Diagnostics;

/// <summary>
/// Plugin startup banners and failure capture, appended to a daily log file. Every emit is
/// edge-safe: nothing here throws into host application code.
/// </summary>
public static class PluginStartupLog
{
    /// <summary>
    /// Serializes directory creation and the append, so lines written from several threads of this
    /// process are appended one whole line at a time.
    /// </summary>
    private static readonly object writeLock = new();
    /// <summary>
    /// Drives SanitizeStackTrace. Each match is replaced by its first capture group followed by a
    /// fixed suffix.
    /// </summary>
    private static readonly Regex StackLineRegex = new(
        StringTable.cv(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private const string UnknownValue = "unknown";
    private const string TargetFramework = "net10.0-windows";

    /// <summary>
    /// Joins the six fields in a fixed order behind fixed labels. A blank field becomes the
    /// fallback text, and the runtime field goes through its own normalizer.
    /// </summary>
    public static string ComposeStartupBanner(
        string hostSeries,
        string hostVersion,
        string hostProduct,
        string pluginVersion,
        string assemblyPath,
        string processRuntime)
    {
        return StringTable.cj() + ValueOrUnknown(hostSeries)
            + StringTable.cK() + ValueOrUnknown(hostVersion)
            + StringTable.ck() + ValueOrUnknown(hostProduct)
            + StringTable.cL() + ValueOrUnknownRuntime(processRuntime)
            + StringTable.cl() + ValueOrUnknown(pluginVersion)
            + StringTable.cM() + ValueOrUnknown(assemblyPath);
    }

    public static void WriteStartupBanner()
    {
        WriteStartupBannerTo(ResolveLogDirectory());
    }

    public static void WriteStartupBannerTo(string logDirectory)
    {
        Version host = Captured(static () => Application.Version);
        // The series is a fixed prefix, the major number, a separator and the minor number, taken
        // from the host version. An unreadable version gives the fallback text for both series and
        // version.
        string hostSeries = host != null ? $"{StringTable.cm()}{host.Major}{StringTable.CD()}{host.Minor}" : StringTable.cN();
        string hostVersion = host?.ToString() ?? StringTable.cN();
        WriteTo(
            logDirectory,
            ComposeStartupBanner(
                hostSeries,
                hostVersion,
                ResolveProductName(),
                ResolvePluginVersion(),
                ResolveAssemblyPath(),
                Captured(static () => RuntimeInformation.FrameworkDescription)));
    }

    public static void WriteFailure(string stage, Exception ex)
    {
        WriteFailureTo(ResolveLogDirectory(), stage, ex);
    }

    public static void WriteFailureTo(string logDirectory, string stage, Exception ex)
    {
        // A null exception still writes a failure line, using a fixed placeholder in place of the
        // exception text.
        string exceptionText = ex?.ToString() ?? StringTable.cn();
        WriteTo(
            logDirectory,
            StringTable.cO() + ValueOrUnknown(stage) + StringTable.co() + Environment.NewLine + SanitizeStackTrace(exceptionText));
    }

    public static void Write(string message)
    {
        try
        {
            WriteTo(ResolveLogDirectory(), message);
        }
        catch
        {
            // Best-effort telemetry only.
        }
    }

    /// <summary>
    /// Appends one timestamped line to the day's log file in <paramref name="logDirectory"/>,
    /// which lets tests capture output in a temp directory. Failures are swallowed.
    /// </summary>
    public static void WriteTo(string logDirectory, string message)
    {
        try
        {
            // The timestamp and process id are taken before the lock, so the lock only covers file
            // work.
            string line =
                StringTable.cP() + DateTime.UtcNow.ToString(StringTable.cp())
                + StringTable.cQ() + CurrentProcessId()
                + StringTable.cq() + message
                + Environment.NewLine;
            lock (writeLock)
            {
                Directory.CreateDirectory(logDirectory);
                // One file per UTC day: the name puts today's UTC date in a fixed format between a
                // prefix and an extension.
                string path = Path.Combine(logDirectory, StringTable.cR() + DateTime.UtcNow.ToString(StringTable.cr()) + StringTable.cS());
                File.AppendAllText(path, line, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // Best-effort: telemetry must never throw into host code.
        }
    }

    public static string ResolveLogDirectory()
    {
        try
        {
            // If any environment or folder lookup throws, the fallback is a fixed folder pair
            // under the temp path.
            return ResolveLogDirectory(
                Environment.GetEnvironmentVariable(StringTable.cs()),
                Environment.GetEnvironmentVariable(StringTable.Cd()),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }
        catch
        {
            return Path.Combine(Path.GetTempPath(), StringTable.CE(), StringTable.cT());
        }
    }

    /// <summary>
    /// <paramref name="logDirVariable"/> when set, else the log folder under the data
    /// directory, which falls back to the temp root when no local application data is given.
    /// </summary>
    public static string ResolveLogDirectory(string logDirVariable, string dataDirVariable, string localAppData)
    {
        // An explicit log directory is used exactly as given, with no log subfolder appended.
        if (!string.IsNullOrWhiteSpace(logDirVariable))
        {
            return logDirVariable;
        }

        // A blank local application data value falls back to the temp path as the root before the
        // data directory is resolved.
        string root = string.IsNullOrWhiteSpace(localAppData) ? Path.GetTempPath() : localAppData;
        return Path.Combine(DataDirectoryResolver.ResolveDataDir(DataDirectoryResolver.NullIfBlank(dataDirVariable), root), StringTable.cT());
    }

    private static string ResolveProductName() => ProductDetector.DetectProduct() ?? StringTable.cN();

    private static string ResolvePluginVersion() => Captured(static () => FileVersionInfo.GetVersionInfo(AssemblyLocation()).FileVersion) ?? StringTable.cN();

    // Best-effort: an assembly path that cannot be read degrades to the fallback text
    // and the failure line and banner still write.
    private static string ResolveAssemblyPath() => Captured(AssemblyLocation) ?? StringTable.cN();

    private static string AssemblyLocation() => typeof(PluginStartupLog).Assembly.Location;

    private static int CurrentProcessId()
    {
        try
        {
            // Returns 0 when the process id cannot be read, so the line is still written.
            return Process.GetCurrentProcess().Id;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Any exception from the getter becomes null. The class constraint lets callers treat null as
    /// "could not read" and substitute the fallback text.
    /// </summary>
    private static T Captured<T>(Func<T> get) where T : class
    {
        try
        {
            return get();
        }
        catch
        {
            return null;
        }
    }

    private static string ValueOrUnknown(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return StringTable.cN();
        }

        // Swaps two fixed substrings for a replacement, so those substrings never reach the banner
        // field.
        string v = value.Replace(StringTable.ct(), StringTable.cU()).Replace(StringTable.CB(), StringTable.cU());
        return v;
    }

    private static string ValueOrUnknownRuntime(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return StringTable.cN();
        }

        string trimmed = value.Trim();
        // The value is trimmed and then rewritten by a fixed pattern before it is placed in the
        // banner.
        return Regex.Replace(trimmed, StringTable.cu(), StringTable.cV());
    }

    /// <summary>
    /// Text outside the regex matches passes through unchanged; each matching span keeps only its
    /// first group plus the fixed suffix.
    /// </summary>
    private static string SanitizeStackTrace(string text) =>
        StackLineRegex.Replace(text, static match => match.Groups[1].Value + StringTable.FR());
}
