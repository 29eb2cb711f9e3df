// AutoCAD 2025 went dark in its own UI (the COLORTHEME system variable,
// 0 = dark, 1 = light): its ribbon, toolbars and command line repaint to
// match. A palette is a separate WPF UI with its own cascading resources,
// so it will not follow on its own. So a panel window reads COLORTHEME at
// creation, swaps Net48Palette to match, and repaints when the variable
// changes mid-session. The editor's setting is preferred over the OS, so
// the panel stays consistent with AutoCAD.

using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>
    /// How to read a COLORTHEME value.
    /// </summary>
    /// <remarks>
    /// AutoCAD reports C# short for Int16 system variables, so the declared
    /// number cannot be assumed: a "light" that is really a boxed short must
    /// still read as light rather than fall through to "theme unknown". Kept
    /// apart from the reader so the contract is testable without an editor.
    /// </remarks>
    public static class AutoCadColorThemeValue
    {
        /// <summary>The system variable this reads.</summary>
        public const string VariableName = "COLORTHEME";

        /// <summary>
        /// True when COLORTHEME means dark. Anything but an explicit 1 is
        /// dark: AutoCAD has only ever shipped light and dark, and dark is
        /// the existing default, so this fails towards the known-good theme.
        /// </summary>
        public static bool IsDark(object value)
        {
            // Every integral width is widened to long so the boxed Int16 that AutoCAD returns
            // compares like an int; a non-integral or null value becomes null.
            long? number = value is short s ? (long?)s
                : value is int i ? i
                : value is long l ? l
                : value is byte b ? b
                : value is sbyte sb ? sb
                : value is ushort us ? us
                : value is uint u ? u
                : (long?)null;

            // Null, 0 and every value but 1 read as dark; only an exact 1 reads as light.
            return number != 1;
        }
    }

    /// <summary>
    /// Reads AutoCAD's colour theme, reports changes to it, and turns
    /// Net48Palette.IsDark before a panel window's resources are built.
    /// </summary>
    internal static class AutoCadColorTheme
    {
        /// <summary>
        /// Gate guards Active only; the event subscription itself is made outside the lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly List<Watcher> Active = new List<Watcher>();

        /// <summary>
        /// True in a dark editor. Any read failure falls to dark: the panel
        /// is a programme's surface, and a wrong theme there costs next to
        /// nothing, so it should never be the cause of a crashed window.
        /// </summary>
        public static bool IsDark()
        {
            try
            {
                return AutoCadColorThemeValue.IsDark(Autodesk.AutoCAD.ApplicationServices
                    .Core.Application.GetSystemVariable(AutoCadColorThemeValue.VariableName));
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                // Returning true keeps a failed read on the dark theme, the same default
                // Net48Palette starts with.
                return true;
            }
        }

        /// <summary>
        /// Reports changes to the theme on the given dispatcher's thread until
        /// the returned token is disposed, which a panel does on close.
        /// </summary>
        /// <remarks>
        /// Subscribing once is not enough (measured 2026-05-20): a panel is
        /// built only when first opened, so a theme changed between sessions
        /// would otherwise paint every later panel in the old one. The token
        /// must be disposed, or a closed window keeps repainting and holds
        /// itself alive.
        /// </remarks>
        public static IDisposable Watch(System.Windows.Threading.Dispatcher dispatcher, Action<bool> onChanged)
        {
            if (dispatcher == null) throw new ArgumentNullException(nameof(dispatcher));
            if (onChanged == null) throw new ArgumentNullException(nameof(onChanged));

            var token = new Watcher(dispatcher, onChanged);
            lock (Gate)
            {
                // The token is registered before it subscribes, so StopAll can reach it even if
                // Start fails.
                Active.Add(token);
            }
            token.Start();
            return token;
        }

        /// <summary>Stops reporting every active watch's token.</summary>
        /// <remarks>
        /// Needed at Terminate: without it a panel still open at unload keeps
        /// repainting after its code left memory.
        /// </remarks>
        public static void StopAll()
        {
            Watcher[] snapshot;
            lock (Gate)
            {
                // Copying under the lock and disposing outside it avoids taking Gate again inside
                // Dispose while holding it.
                snapshot = Active.ToArray();
            }

            // Disposing removes the entry, so work from a snapshot rather than the live list.
            foreach (Watcher watcher in snapshot)
            {
                watcher.Dispose();
            }
        }

        private sealed class Watcher : IDisposable
        {
            private readonly System.Windows.Threading.Dispatcher _dispatcher;
            private readonly Action<bool> _onChanged;
            private bool _subscribed;

            public Watcher(System.Windows.Threading.Dispatcher dispatcher, Action<bool> onChanged)
            {
                _dispatcher = dispatcher;
                _onChanged = onChanged;
            }

            public void Start()
            {
                // SystemVariableChanged, not PropertyChanged: COLORTHEME
                // raises no PropertyChanged event.
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += OnSystemVariableChanged;
                    // Set only after the += succeeds, so Dispose never unsubscribes a handler that
                    // was never attached.
                    _subscribed = true;
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex);
                }
            }

            public void Dispose()
            {
                lock (Gate)
                {
                    // Removal runs even for a watcher that never subscribed, so a failed Start
                    // still leaves the list.
                    Active.Remove(this);
                }

                if (!_subscribed) return;
                // Cleared before the -= so a second Dispose returns early instead of unsubscribing
                // twice.
                _subscribed = false;
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= OnSystemVariableChanged;
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex);
                }
            }

            private void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
            {
                try
                {
                    // Sent for every system variable; only a change to this one
                    // is a theme switch.
                    if (!string.Equals(e.Name, AutoCadColorThemeValue.VariableName, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    // Read here, on the editor's thread, where the call is
                    // known to be safe; only the repaint is handed to
                    // the panel's own thread.
                    bool dark = IsDark();
                    // BeginInvoke queues the repaint without waiting, so the editor's thread is
                    // not blocked on the panel's thread.
                    _dispatcher.BeginInvoke(new Action(() => Repaint(dark)));
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex);
                }
            }

            private void Repaint(bool dark)
            {
                // A window that has closed leaves onChanged throwing, and since
                // this runs on AutoCAD's UI thread an escaping exception would
                // crash the application instead (measured 2026-05-20) — so the
                // exception is recorded here, not left to unwind.
                try
                {
                    _onChanged(dark);
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex);
                }
            }
        }
    }
}
