namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// One candidate bundle-marker root; see <see cref="EnvironmentSnapshotSources.Default"/> for the
/// genuine values.
/// </summary>
public sealed class BundleRoot
{
    /// <summary>Which of the detection locations this root is.</summary>
    private readonly string location;
    /// <summary>The root folder's path.</summary>
    private readonly string path;

    /// <summary>Creates one candidate bundle-marker root.</summary>
    public BundleRoot(string location, string path)
    {
        // Neither value is checked for null; a root built with a null path reaches whatever later
        // combines or probes it.
        this.location = location;
        this.path = path;
    }

    /// <summary>Which of the detection locations this root is.</summary>
    public string Location
    {
        get { return this.location; }
    }

    /// <summary>The root folder's path.</summary>
    public string Path
    {
        get { return this.path; }
    }
}
