/*
 * Code-behind for a XAML-defined view that only builds its markup.
 */
using System.Windows.Controls;

namespace IxveLor.Infrastructure.Wpf.Controls;

public partial class DevPoolEditorView : System.Windows.Controls.UserControl
{
    public DevPoolEditorView()
    {
        InitializeComponent();
    }
}
