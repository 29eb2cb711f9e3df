/*
 * Runs hardware queries over WMI on a background task and caches the first result in which every
 * query succeeded. EnsureStarted starts a probe early, and WaitForProbe blocks for up to the
 * overall timeout, counted from the first probe ever started. Both work under one lock. StartProbe
 * reuses any probe still running, so only one runs at a time, and CollectFinished moves a
 * completed task's result into lastResult and usableResult. Once a usable result is cached, no
 * further probes start.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using App.Strings;

namespace App.Json;

internal sealed class WmiProbeCache
{
    internal static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(5.0);

    internal static readonly TimeSpan NormalInterval = TimeSpan.FromSeconds(60.0);

    internal static readonly TimeSpan MaxInterval = TimeSpan.FromMinutes(10.0);

    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15.0);

    private static readonly WmiProbeCache instance = new WmiProbeCache(QueryWmi, DefaultTimeout);

    internal const string ProcessorQuery = "SELECT ProcessorId FROM Win32_Processor";

    internal const string BaseBoardQuery = "SELECT SerialNumber FROM Win32_BaseBoard";

    private readonly Func<string, string, bool, TimeSpan, IReadOnlyList<string>> query;

    private readonly TimeSpan timeout;

    private readonly object sync = new object();

    private TimeSpan retryInterval = NormalInterval;

    /// <summary>
    /// Stopwatch timestamp of the first probe started; it stays zero until then and is never reset,
    /// so the overall timeout always counts from that moment.
    /// </summary>
    private long startTimestamp;

    private Task<ProbeResult> pendingProbe;

    private bool lastWasOverdue;

    private ProbeResult usableResult;

    private ProbeResult lastResult;

    [SpecialName]
    internal static WmiProbeCache Instance() => instance;

    internal WmiProbeCache(Func<string, string, bool, TimeSpan, IReadOnlyList<string>> query, TimeSpan timeout)
    {
        this.query = query ?? throw new ArgumentNullException(StringCache.eN());
        this.timeout = timeout;
    }

    internal void EnsureStarted()
    {
        lock (sync)
        {
            if (usableResult == null)
            {
                StartProbe();
            }
        }
    }

    /// <summary>
    /// Returns the cached usable result at once if there is one. Otherwise it starts or joins a
    /// probe, waits for whatever is left of the overall timeout, and returns the usable result or
    /// else the latest completed one, which is null if no probe has finished yet.
    /// </summary>
    internal ProbeResult WaitForProbe()
    {
        Task<ProbeResult> probe;
        long started;
        lock (sync)
        {
            CollectFinished();
            if (usableResult != null)
            {
                return usableResult;
            }
            probe = StartProbe();
            started = startTimestamp;
        }
        // Example: with a 15-second timeout and a first probe started 10 seconds ago, this waits
        // at most 5 seconds; once 15 seconds have passed it does not wait at all.
        TimeSpan remaining = timeout - Elapsed(started, Stopwatch.GetTimestamp());
        if (remaining > TimeSpan.Zero)
        {
            try
            {
                // A faulted probe is ignored here, because CollectFinished skips any task that did
                // not run to completion.
                probe.Wait(remaining);
            }
            catch (AggregateException)
            {
            }
        }
        lock (sync)
        {
            CollectFinished();
            return usableResult ?? lastResult;
        }
    }

    private Task<ProbeResult> StartProbe()
    {
        if (pendingProbe != null)
        {
            return pendingProbe;
        }
        if (startTimestamp == 0)
        {
            startTimestamp = Stopwatch.GetTimestamp();
        }
        // A probe is overdue once the overall timeout has passed since the first start. Overdue
        // probes use the growing retry interval as the per-query timeout and treat only one error
        // code as transient; earlier probes use the 5-second timeout.
        bool overdue = Elapsed(startTimestamp, Stopwatch.GetTimestamp()) >= timeout;
        TimeSpan probeTimeout = (overdue ? retryInterval : ShortTimeout);
        lastWasOverdue = overdue;
        pendingProbe = Task.Run(() => RunProbe(overdue, probeTimeout));
        return pendingProbe;
    }

    /// <summary>
    /// Caller must hold sync. It clears a completed task so the next StartProbe launches a fresh
    /// one, and a faulted or cancelled task leaves the earlier results as they were.
    /// </summary>
    private void CollectFinished()
    {
        Task<ProbeResult> task = pendingProbe;
        if (task == null || !task.IsCompleted)
        {
            return;
        }

        pendingProbe = null;
        if (task.Status != TaskStatus.RanToCompletion)
        {
            return;
        }

        lastResult = task.Result;
        if (lastResult.HasAllData())
        {
            retryInterval = NormalInterval;
        }
        else if (lastWasOverdue)
        {
            // Doubles only after an overdue probe that lacked data, capped at ten minutes: 60 s,
            // 120, 240, 480, then 600 and no higher.
            retryInterval = TimeSpan.FromTicks(Math.Min(retryInterval.Ticks * 2, MaxInterval.Ticks));
        }

        if (lastResult.IsUsable())
        {
            usableResult = lastResult;
        }
    }

    private static TimeSpan Elapsed(long start, long end) => TimeSpan.FromSeconds((double)(end - start) / (double)Stopwatch.Frequency);

    private ProbeResult RunProbe(bool overdue, TimeSpan probeTimeout)
    {
        IReadOnlyList<string> processors = query(StringCache.en(), StringCache.eO(), overdue, probeTimeout);
        IReadOnlyList<string> boards = query(StringCache.eo(), StringCache.eP(), overdue, probeTimeout);
        string pathRoot = Path.GetPathRoot(Environment.SystemDirectory);
        IReadOnlyList<string> drives = ((!string.IsNullOrEmpty(pathRoot)) ? query(FormatDriveRoot(pathRoot), StringCache.ep(), overdue, probeTimeout) : new List<string>());
        return new ProbeResult(processors, boards, drives);
    }

    internal static string FormatDriveRoot(string root) => StringCache.eQ() + root.TrimEnd('\\', ':').Replace("\\", "\\\\").Replace("'", "\\'") + StringCache.eq();

    /// <summary>
    /// Takes the WMI error code from a ManagementException and the HResult from any other
    /// exception; when timeoutOnly is set, only the first listed code counts as transient.
    /// </summary>
    internal static bool IsTransientError(Exception error, bool timeoutOnly)
    {
        uint code = ((error is ManagementException managementError) ? ((uint)managementError.ErrorCode) : ((uint)error.HResult));
        return code switch
        {
            (uint)262148 => true,
            _ when timeoutOnly => false,
            (uint)2147749957 => true,
            (uint)2147749993 => true,
            (uint)2147750024 => true,
            (uint)2147758081 => true,
            _ => false,
        };
    }

    /// <summary>
    /// Returns one value per returned object, with null where the property has no value. A
    /// transient error returns null, so the probe counts as missing data. Any other failure except
    /// OutOfMemoryException returns a ProbeError, and OutOfMemoryException propagates.
    /// </summary>
    private static IReadOnlyList<string> QueryWmi(string wql, string property, bool timeoutOnly, TimeSpan timeout)
    {
        try
        {
            using ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(new ManagementScope(StringCache.eR()), new ObjectQuery(wql), new System.Management.EnumerationOptions
            {
                Timeout = timeout,
                ReturnImmediately = true,
                Rewindable = false
            });
            List<string> list = new List<string>();
            foreach (ManagementBaseObject item in managementObjectSearcher.Get())
            {
                using ManagementBaseObject managementBaseObject = item;
                list.Add(managementBaseObject[property]?.ToString());
            }

            return list;
        }
        catch (Exception ex) when (IsTransientError(ex, timeoutOnly))
        {
            return null;
        }
        catch (Exception ex2) when (!(ex2 is OutOfMemoryException))
        {
            return new ProbeError(ex2.Message);
        }
    }
}
