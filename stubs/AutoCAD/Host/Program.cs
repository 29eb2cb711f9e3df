// Host program for the AutoCAD stand-in: loads a plug-in assembly, calls its IExtensionApplication.Initialize,
// runs each [CommandMethod] named on the command line, then calls Terminate, as AutoCAD does on load, on typed
// commands and on exit. Usage: AutoCAD.Host <plug-in.dll> [COMMAND ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: AutoCAD.Host <plug-in.dll> [COMMAND ...]");
            return 2;
        }

        Assembly plugin = Assembly.LoadFrom(System.IO.Path.GetFullPath(args[0]));
        Type[] types = LoadableTypes(plugin);
        List<IExtensionApplication> apps = types
            .Where(t => Loads(() => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
            .Select(t => (IExtensionApplication)Activator.CreateInstance(t))
            .ToList();
        Console.WriteLine($"[host] loaded {plugin.GetName().Name} {plugin.GetName().Version}, {apps.Count} application(s)");
        foreach (IExtensionApplication app in apps)
        {
            app.Initialize();
        }

        int failures = 0;
        var instances = new Dictionary<Type, object>();
        foreach (string command in args.Skip(1))
        {
            MethodInfo method = FindCommand(types, command);
            if (method == null)
            {
                Console.Error.WriteLine($"[host] unknown command: {command}");
                failures++;
                continue;
            }
            Console.WriteLine($"[host] command {command}");
            object target = null;
            // One instance per command class, as AutoCAD keeps one per document.
            if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType, out target))
            {
                target = Activator.CreateInstance(method.DeclaringType);
                instances[method.DeclaringType] = target;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine($"[host] {command} failed: {ex.InnerException}");
                failures++;
            }
        }

        foreach (IExtensionApplication app in apps)
        {
            app.Terminate();
        }
        Console.WriteLine("[host] terminated");
        return failures == 0 ? 0 : 1;
    }

    private static MethodInfo FindCommand(IEnumerable<Type> types, string name)
    {
        foreach (Type type in types)
        {
            MethodInfo[] methods = null;
            if (!Loads(() => (methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)) != null)) continue;
            foreach (MethodInfo method in methods)
            {
                if (Loads(() => method.GetCustomAttributes(typeof(CommandMethodAttribute), false)
                    .Cast<CommandMethodAttribute>()
                    .Any(a => string.Equals(a.GlobalName, name, StringComparison.OrdinalIgnoreCase))))
                {
                    return method;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Runs a probe of a type or method; false when it cannot be loaded here (under Mono, one that derives from,
    /// holds or takes a WPF type: WPF does not exist there).
    /// </summary>
    private static bool Loads(Func<bool> probe)
    {
        try
        {
            return probe();
        }
        catch (Exception ex) when (ex is TypeLoadException || ex is FileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Types whose base types can be loaded; a WPF panel class cannot be where WPF is absent.</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t != null).ToArray();
        }
    }
}
