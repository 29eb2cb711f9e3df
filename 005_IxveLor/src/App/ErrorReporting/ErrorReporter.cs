using System;
using System.Runtime.CompilerServices;
using System.Threading;
using IxveLor.AutoCAD.Plugin.Diagnostics;

namespace App.ErrorReporting;

/// <summary>
/// Failure reporting for call sites: a log line through the startup log, then a deduplicated signal
/// file written off the calling thread.
/// </summary>
internal static class ErrorReporter
{
	/// <summary>
	/// Created on first use with thread-safe initialisation, so the host probe runs once and only
	/// when a real failure is recorded.
	/// </summary>
	private static readonly Lazy<PluginSignalWriter> PluginSignalSink = new Lazy<PluginSignalWriter>(CreatePluginSignalWriter, true);

	// Best-effort: write the failure line, queue the signal work and return. Exceptions from
	// this reporting path are never propagated to the use site.
	public static void ReportFailure(Exception exception, [CallerMemberName] string member = "", [CallerFilePath] string file = "")
	{
		try
		{
			string stage = BuildLogName(file, member);
			PluginStartupLog.WriteFailure(stage, exception);
			// The failure line is written even for null and cancellations; only signal recording
			// is skipped for them.
			if (exception is null || exception is OperationCanceledException)
			{
				return;
			}

			// Resolved here, not inside the queued item, so a creation failure is swallowed by the
			// outer catch.
			PluginSignalWriter writer = PluginSignalSink.Value;
			// Recording does file I/O under a lock, so it is moved to the thread pool to keep the
			// caller's thread unblocked.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					writer.Record(exception, stage, null);
				}
				catch
				{
					// Reporting is best-effort.
				}
			});
		}
		catch
		{
			// Never let reporting surface another exception.
		}
	}

	internal static string BuildLogName(string filePath, string member)
	{
		string file = string.IsNullOrEmpty(filePath) ? StringTable.CX() : System.IO.Path.GetFileNameWithoutExtension(filePath);
		if (file.EndsWith(StringTable.Cx(), StringComparison.OrdinalIgnoreCase))
		{
			// Strips a five-character suffix; this length must match the text the suffix test
			// compares against.
			file = file.Substring(0, file.Length - 5);
		}

		// Either part falls back to the same placeholder when the caller information is empty.
		return file + StringTable.CD() + (string.IsNullOrEmpty(member) ? StringTable.CX() : member);
	}

	private static PluginSignalWriter CreatePluginSignalWriter()
	{
		string version = typeof(ErrorReporter).Assembly.GetName().Version?.ToString();
		RunningHostProbe.Facts host = RunningHostProbe.Read();
		// No machine id is read here; the writer records it as absent.
		return new PluginSignalWriter(
			PluginSignalWriter.DefaultQueueDir,
			() => null,
			version,
			host.App,
			host.Version,
			host.ReleaseCode);
	}
}
