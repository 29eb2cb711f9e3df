namespace IxveLor.Infrastructure.Wpf.Controls
{
    /// <summary>Kind of a shell-search dropdown row: a group header, an inert note, or an openable item.</summary>
    public enum ShellSearchRowKind
    {
        Header,
        Note,
        Item
    }
}
