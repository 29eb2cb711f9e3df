// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices(.Core) and EditorInput: one process-wide
// application with a document manager, a dictionary of system variables, and documents whose editor writes to
// the console and which record the strings sent to the command line.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                // 0 = dark, AutoCAD's default theme.
                ["COLORTHEME"] = (short)0,
            };

        /// <summary>The host release: the stand-in's own assembly version.</summary>
        public static Version Version => typeof(Application).Assembly.GetName().Version;

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            lock (SystemVariables)
            {
                if (SystemVariables.TryGetValue(name, out object value)) return value;
            }
            throw new ArgumentException("Unknown system variable: " + name, nameof(name));
        }

        /// <summary>Sets a variable and raises <see cref="SystemVariableChanged"/>, as the editor does.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            lock (SystemVariables) SystemVariables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }

        public string Name { get; }
    }

    /// <summary>The open documents; the host starts with one, as AutoCAD opens Drawing1.</summary>
    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; } = new Document();
    }

    public sealed class Document
    {
        private readonly List<string> _sent = new List<string>();

        public Editor Editor { get; } = new Editor();

        /// <summary>What was sent to the command line, in order.</summary>
        public IReadOnlyList<string> SentStrings { get { lock (_sent) return _sent.ToArray(); } }

        /// <summary>Records the string for the command line; this stand-in has no command line to run it on.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            lock (_sent) _sent.Add(command);
            if (echoCommand) Editor.WriteMessage(command);
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>The command-line window: here, the console.</summary>
    public sealed class Editor
    {
        public void WriteMessage(string message) { Console.Write(message); }
    }
}
