namespace IxveLor.Infrastructure.Installation.Models;

/// <summary>Stage of an install, update or uninstall, in the order they run.</summary>
public enum InstallStage
{
    Preparing,
    Downloading,
    Verifying,
    Extracting,
    Installing,
    Registering,
    Completed,
}

/// <summary>One progress report: the stage, a percentage from 0 to 100, and a line of text.</summary>
public class InstallProgress
{
    public InstallStage Stage { get; set; }
    public double Percent { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>Progress event of the plug-in installer.</summary>
public class InstallProgressEventArgs : EventArgs
{
    public InstallProgressEventArgs(string message, double percentage)
    {
        Message = message;
        Percentage = percentage;
    }

    public string Message { get; }
    public double Percentage { get; }
}
