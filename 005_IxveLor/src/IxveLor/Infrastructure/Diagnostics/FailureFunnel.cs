using System.Runtime.CompilerServices;
using App.ErrorReporting;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// The .NET Framework edition's FailureFunnel (001's builds for .NET 8 only): hands a caught failure to the
/// plug-in's ErrorReporter, which logs it and records its signal file. Never throws.
/// </summary>
public static class FailureFunnel
{
    public static void Record(Exception exception, [CallerMemberName] string member = "", [CallerFilePath] string file = "") =>
        ErrorReporter.ReportFailure(exception, member, file);
}
