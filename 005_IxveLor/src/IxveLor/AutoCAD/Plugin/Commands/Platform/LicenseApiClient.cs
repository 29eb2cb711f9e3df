using System;
using App.ErrorReporting;

namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>The plug-in's failure log for its command and palette code.</summary>
    internal static class LicenseApiClient
    {
        /// <summary>Writes the failure to the startup log and records its signal file (ErrorReporter).</summary>
        public static void WriteLog(Exception ex, string stage) => ErrorReporter.ReportFailure(ex, stage);
    }
}
