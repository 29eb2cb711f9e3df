namespace IxveLor.Infrastructure.Installation.Models;

/// <summary>Local installations set against the server's list.</summary>
public class SyncResult
{
    public List<LocalInstallation> Matched { get; } = new();
    public List<LocalInstallation> LocalOnly { get; } = new();
    public List<ServerInstallation> ServerOnly { get; } = new();
}
