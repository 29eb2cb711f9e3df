using System.Threading;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// The .NET Framework edition's copy of 001's RunningHost (which builds for .NET 8 only): the host app,
/// version and release code this process declared it serves; <c>null</c> while nothing is declared.
/// </summary>
public static class RunningHost
{
    private static Facts current;

    public static Facts Current => Volatile.Read(ref current);

    /// <summary>Declares the host; a blank field is stored as <c>null</c>, others are trimmed.</summary>
    public static void Declare(string app, string version, string releaseCode) =>
        Volatile.Write(ref current, new Facts(TrimmedOrNull(app), TrimmedOrNull(version), TrimmedOrNull(releaseCode)));

    private static string TrimmedOrNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public sealed class Facts
    {
        public Facts(string app, string version, string releaseCode)
        {
            App = app;
            Version = version;
            ReleaseCode = releaseCode;
        }

        public string App { get; }

        public string Version { get; }

        public string ReleaseCode { get; }
    }
}
