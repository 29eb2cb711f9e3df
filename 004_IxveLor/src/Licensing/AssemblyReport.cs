/*
 * Builds a one-time diagnostic text that lists, for each entry in a fixed loader table, the
 * assembly's version and location or the exception raised while resolving it. A static flag,
 * claimed with an atomic exchange, lets the report be built at most once per process. Only a call
 * on an STA thread can build it, and every other call returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using App.Strings;
using IxveLor.Contracts;

namespace Licensing
{
    internal static class AssemblyReport
    {
        private static int reported;

        internal static string BuildReport()
        {
            // This plain volatile read turns away repeat calls and non-STA callers without writing
            // the flag, so a call from a non-STA thread does not use up the single report.
            if (Volatile.Read(ref reported) != 0 || Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                return null;
            }
            // Exchange makes the claim atomic: if two STA threads both pass the read, only the one
            // that swaps 0 to 1 goes on to build the report.
            if (Interlocked.Exchange(ref reported, 1) != 0)
            {
                return null;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            List<string> lines = new List<string>(AssemblyLoaders.Length);
            KeyValuePair<string, Func<Assembly>>[] loaders = AssemblyLoaders;
            for (int index = 0; index < loaders.Length; index++)
            {
                KeyValuePair<string, Func<Assembly>> loader = loaders[index];
                try
                {
                    Assembly assembly = loader.Value();
                    lines.Add(loader.Key + StringCache.GetString106() + assembly.GetName().Version + StringCache.GetString107() + assembly.Location);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    // OutOfMemoryException is excluded by the filter and propagates. Any other
                    // failure becomes a line with the exception type name and formatted HResult,
                    // so one assembly that cannot be resolved does not stop the others being
                    // listed.
                    lines.Add(loader.Key + StringCache.GetString12() + ex.GetType().Name + StringCache.GetString108() + ex.HResult.ToString(StringCache.GetString109()));
                }
            }
            return StringCache.GetString110() + stopwatch.ElapsedMilliseconds + StringCache.GetString111() + string.Join(StringCache.GetString112(), lines);
        }

        internal static readonly KeyValuePair<string, Func<Assembly>>[] AssemblyLoaders = new KeyValuePair<string, Func<Assembly>>[3]
        {
            new KeyValuePair<string, Func<Assembly>>(StringCache.GetString113(), () => typeof(IxveLor.Contracts.ContractsRevision).Assembly),
            new KeyValuePair<string, Func<Assembly>>(StringCache.GetString114(), () => typeof(System.Management.ManagementScope).Assembly),
            new KeyValuePair<string, Func<Assembly>>(StringCache.GetString115(), () => typeof(System.Security.Cryptography.ProtectedData).Assembly),
        };
    }
}
