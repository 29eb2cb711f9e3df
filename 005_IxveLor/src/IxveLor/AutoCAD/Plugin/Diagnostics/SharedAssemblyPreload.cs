using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
#if !NETFRAMEWORK
using System.Runtime.Loader;
#endif

namespace IxveLor.AutoCAD.Plugin.Diagnostics
{
    /// <summary>
    /// Loads the shared standalone helper assemblies (platform encryption,
    /// security, update and geometry foundations) from the plugin folder
    /// before the plugin's own main assembly is first loaded, while every
    /// dependent is still compiled down to self-contained DLLs.
    ///
    /// A DLL-only plugin is loaded through Autodesk's managed plugin loader,
    /// which resolves dependencies with
    /// <c>Activator.CreateInstanceFrom</c> instead of
    /// <c>Assembly.LoadFrom</c>. CreateInstanceFrom binds a private sibling
    /// DLL by its DISPLAY NAME while it is installing the plugin: at that
    /// point the sibling assemblies are not loaded yet, and the managed first
    /// chance interception does not see the plugin's own sub-resolution
    /// request (verified 2026-05-18: its Invoke never runs for it). A
    /// same-named AssemblyLoadContext slot turns out to collide in there too,
    /// throwing "Assembly with same name is already loaded" and refusing the
    /// plugin outright. So sibling DLLs must not be left to that binder.
    ///
    /// By the time the plugin's entry point runs, the loader's "AddinFrom"
    /// load is already a finished registry record: nothing about it resolves
    /// dependencies any more. Loading the siblings here, first, makes every
    /// later, per-assembly LoadFrom resolve them by identity, exactly as on
    /// the AutodeskNetResolver path.
    /// </summary>
    public static class SharedAssemblyPreload
    {
        /// <summary>The helper assemblies built by the SDK that every target carries.</summary>
        public static readonly IReadOnlyList<string> Net48Assemblies = global::System.Array.AsReadOnly(new[]
        {
            "IxveLor.Infrastructure"
        });

        /// <summary>
        /// The standalone helper assemblies one build actually ships. The
        /// modern editions copy the Windows Forms-free foundations as well;
        /// the platform's transient IPC host stays on .NET Framework 4.8.
        /// </summary>
        public static readonly IReadOnlyList<string> ModernAssemblies = global::System.Array.AsReadOnly(new[]
        {
            "IxveLor.Infrastructure",
            "IxveLor.Contracts"
        });

        /// <summary>The set this build must preload before its main assembly.</summary>
#if NETFRAMEWORK
        public static IReadOnlyList<string> ForCurrentTarget => Net48Assemblies;
#else
        public static IReadOnlyList<string> ForCurrentTarget => ModernAssemblies;
#endif

        /// <summary>Loads the set for this build and returns its report lines.</summary>
        public static IReadOnlyList<string> Preload()
        {
            // The whole step is wrapped so that even a failure in finding the plugin's own
            // location is turned into a report line rather than an exception at plugin entry.
            try
            {
                // The real loader callbacks are bound here; Run itself only decides, so the same
                // decisions can be driven by test doubles.
                return Run(
                    Path.GetDirectoryName(typeof(SharedAssemblyPreload).Assembly.Location) ?? string.Empty,
                    ForCurrentTarget,
                    FindGenericLoaded,
                    Assembly.LoadFrom);
            }
            catch (Exception ex)
            {
                // Preloading is an optimisation: a failure here degrades to
                // the ordinary first-use load.
                // It must never take the plugin down at entry time.
                return new[]
                {
                    "PrelLoad: the preload step faulted before any assembly was probed "
                        + "(" + ex.GetType().Name + ": " + ex.Message + "); every dependent "
                        + "will load on first use instead."
                };
            }
        }

        /// <summary>Writes each report line to the plugin's startup log.</summary>
        public static void Report(IReadOnlyList<string> lines)
        {
            // A null report is treated as nothing to log rather than a fault, so a caller can pass
            // whatever Preload returned.
            if (lines == null)
            {
                return;
            }

            foreach (string line in lines)
            {
                PluginStartupLog.Write(line);
            }
        }

        /// <summary>
        /// Decides, for each named assembly, how to make it resolvable by
        /// identity before the plugin's main assembly loads. The function is
        /// side-effect free apart from the loader callbacks it is given, so it
        /// is testable without a plugin context.
        ///
        /// A named assembly is, in order:
        /// 1. already loaded: left where it is, because
        ///    a LoadFrom or LoadFromAssemblyPath rebind would be redundant;
        /// 2. present as a sibling of the plugin but not loaded: loaded named,
        ///    which roots it in the default context and makes every later
        ///    identity resolution find it;
        /// 3. absent: reported, and the plugin falls back to the ordinary
        ///    first-use load.
        ///
        /// A failure to load one assembly never stops the others. It is
        /// classified, because the three have different meanings: an install
        /// that carries the wrong generation is still worth a plugin load, so
        /// the failure is recorded and never thrown.
        /// </summary>
        public static IReadOnlyList<string> Run(
            string directory,
            IEnumerable<string> assemblyNames,
            Func<string, Assembly> findLoaded,
            Func<string, Assembly> load)
        {
            if (assemblyNames == null)
            {
                throw new ArgumentNullException(nameof(assemblyNames));
            }
            if (findLoaded == null)
            {
                throw new ArgumentNullException(nameof(findLoaded));
            }
            if (load == null)
            {
                throw new ArgumentNullException(nameof(load));
            }
            // A relative directory would be resolved against the process's current directory, not
            // the plugin folder, so only a rooted path is probed.
            if (string.IsNullOrEmpty(directory) || !Path.IsPathRooted(directory))
            {
                // Without a rooted plugin directory there is no sibling path
                // to probe, so the loader is left its ordinary behaviour.
                return new[] { "PreLoad: the plugin directory "
                    + "is unknown, so the shared assemblies are left to the loader." };
            }

            var lines = new List<string>();
            // Each name is handled in its own try, so one failing assembly leaves the rest of the
            // list still attempted.
            foreach (string name in assemblyNames)
            {
                string path = Path.Combine(directory, name + ".dll");
                try
                {
                    Assembly loaded = findLoaded(name);
                    if (loaded != null)
                    {
                        // An assembly already loaded from elsewhere is reported but left alone;
                        // loading the sibling copy as well would give two copies of the same name.
                        if (!SameFile(loaded, path))
                        {
                            lines.Add("PreLoad:  " + name + " v" + loaded.GetName().Version
                                + " is loaded already at " + LocationTail(loaded) + ", not the plugin folder;"
                                + " the plugin resolves the exact file it was built with.");
                        }
                        else
                        {
                            lines.Add("PreLoad:  " + name + " v" + loaded.GetName().Version
                                + " is loaded already at the plugin folder.");
                        }
                        // An already-loaded assembly is never reloaded, whether or not it came
                        // from the plugin folder.
                        continue;
                    }

                    // A missing sibling is not an error: its dependents fall back to the ordinary
                    // first-use load.
                    if (!File.Exists(path))
                    {
                        lines.Add("PreLoad:  " + name
                            + " is not in the plugin folder; its dependents load on first use.");
                        continue;
                    }

                    // The path is the plugin folder plus the name with ".dll", so
                    // "IxveLor.Contracts" probes "<plugin folder>\IxveLor.Contracts.dll".
                    Assembly assembly = load(path);
                    lines.Add("PreLoad:  " + name + " v" + assembly.GetName().Version
                        + " loaded as a named dependency.");
                }
                catch (FileLoadException ex)
                {
                    // Each catch maps one failure kind to its own report line; any exception type
                    // not listed here still propagates to Preload's catch, which abandons the
                    // remaining names.
                    lines.Add("PreLoad:  " + name + " already resolved to another "
                        + "assembly (" + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8")
                        + "); the plugin still loads.");
                }
                catch (BadImageFormatException ex)
                {
                    lines.Add("PreLoad:  " + name + " is on disk but is not a loadable "
                        + "managed image (" + ex.GetType().Name + " 0x"
                        + ex.HResult.ToString("X8") + ").");
                }
                catch (Exception ex) when (ex is IOException
                    || ex is UnauthorizedAccessException
                    || ex is System.Security.SecurityException)
                {
                    lines.Add("PreLoad:  " + name + " could not be loaded ("
                        + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + ").");
                }
            }
            return lines;
        }

        private static Assembly FindGenericLoaded(string name)
        {
            // Only assemblies in the default load context count as loaded; a copy held in another
            // context does not satisfy identity resolution from the default one.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(IsDefaultLoadContext)
                .FirstOrDefault(b => string.Equals(b.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsDefaultLoadContext(Assembly assembly)
        {
#if NETFRAMEWORK
            // .NET Framework has no load contexts to tell apart: every assembly of the domain counts.
            return !assembly.ReflectionOnly;
#else
            return AssemblyLoadContext.GetLoadContext(assembly) == AssemblyLoadContext.Default;
#endif
        }

        private static bool SameFile(Assembly assembly, string path)
        {
            string location = LoadedLocation(assembly);
            if (location == null)
            {
                return false;
            }
            // Both sides are normalised with GetFullPath so that differing separators or relative
            // segments still compare as the same file.
            return string.Equals(Path.GetFullPath(location), Path.GetFullPath(path),
                StringComparison.OrdinalIgnoreCase);
        }

        private static string LoadedLocation(Assembly assembly)
        {
            try
            {
                // Dynamic assemblies have no file and can throw on Location, so both that and an
                // empty location read as "no file".
                return assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location) ? null : assembly.Location;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }

        private static string LocationTail(Assembly assembly)
        {
            // Reports never record the whole path; the file name is enough.
            string location = LoadedLocation(assembly);
            if (location == null)
            {
                return "no file (it was loaded from memory)";
            }
            string[] parts = location.Split(new[]
            {
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar
            });
            // The first segment ending in ".dll" is taken, so "C:\x\Foo.dll" reports as
            // "…Foo.dll"; a location with no such segment is reported as unknown.
            string file = parts.FirstOrDefault(s => s.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                return "an unknown location";
            }
            return "…" + file;
        }
    }
}
