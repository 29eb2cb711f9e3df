namespace IxveLor.Infrastructure.Updates
{
    /// <summary>
    /// The per-session location of an update installer download: the unique session
    /// directory, the <c>*.msi.partial</c> file the download streams into, and the final
    /// <c>*.msi</c> path the verified installer is promoted to.
    /// </summary>
    /// <param name="Directory">Unique per-session directory under the updates dir.</param>
    /// <param name="PartialPath">In-progress download temp path (<c>…msi.partial</c> inside the session).</param>
    /// <param name="FinalPath">Promoted installer path inside the session, named from app + version.</param>
    public sealed record UpdateSessionPaths(string Directory, string PartialPath, string FinalPath);
}
