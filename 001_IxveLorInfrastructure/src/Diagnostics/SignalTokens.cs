namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>Severity tokens a signal envelope carries.</summary>
public static class SignalSeverities
{
    public const string Fatal = "fatal";
    public const string High = "high";
    public const string Medium = "medium";
    public const string Warning = "warning";
}

/// <summary>
/// Delimiters that mark sensitive spans in text; a signal summary must not carry them, so the sink
/// replaces each with <see cref="Replacement"/>.
/// </summary>
public static class SensitiveDataMarker
{
    public const string Open = "\u27E6";
    public const string Close = "\u27E7";
    public const string Separator = "\u241F";
    public const string Replacement = "\uFFFD";
}

/// <summary>Bundle naming that the manifests of our own bundles share.</summary>
public static class ManifestDerivedHosts
{
    /// <summary>The folder-name prefix of our bundles (the platform bundle is <c>ggplatform.bundle</c>).</summary>
    public const string BundleIdPrefix = "ggplatform";
}
