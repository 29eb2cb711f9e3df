// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows: a palette set that holds its controls and its visibility.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 0x2,
        ShowAutoHideButton = 0x4,
        ShowCloseButton = 0x8,
    }

    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 0x1000,
        Right = 0x2000,
        Top = 0x4000,
        Bottom = 0x8000,
    }

    public sealed class PaletteSetStateEventArgs : EventArgs
    {
    }

    public class PaletteSet
    {
        private readonly List<KeyValuePair<string, System.Windows.Forms.Control>> _palettes =
            new List<KeyValuePair<string, System.Windows.Forms.Control>>();
        private bool _visible;

        public PaletteSet(string name, Guid id)
        {
        }

        public PaletteSetStyles Style { get; set; }

        public System.Drawing.Size MinimumSize { get; set; }

        public DockSides DockEnabled { get; set; }

        /// <summary>Showing or hiding raises <see cref="StateChanged"/>.</summary>
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs());
            }
        }

        public event EventHandler<PaletteSetStateEventArgs> StateChanged;

        /// <summary>Adds a palette tab holding the control and returns its index.</summary>
        public int Add(string name, System.Windows.Forms.Control control)
        {
            _palettes.Add(new KeyValuePair<string, System.Windows.Forms.Control>(name, control));
            return _palettes.Count - 1;
        }
    }
}
