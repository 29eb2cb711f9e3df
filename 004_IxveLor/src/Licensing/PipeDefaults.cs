/*
 * Holds the pipe client's constants and decides which pipe name to connect to.
 */
using App.Strings;

namespace Licensing;

internal static class PipeDefaults
{
    public const int ProtocolVersion = 4;

    public const int MinProtocolVersion = 3;

    internal const string PipeEnvVar = "IXVELOR_TEST_IPC_PIPE";

    public const int DefaultConnectTimeoutMs = 5000;

    public const int DefaultRequestTimeoutMs = 10000;

    public const int ShortTimeoutMs = 8000;

    public const int BufferSize = 16384;

    public const int MaxAttempts = 2;

    public const int RetryDelayMs = 300;

    internal static string pipeNameOverride;

    private static readonly string defaultPipeName = UserScope.GetUserScope();

    public static string DefaultPipeName()
    {
        return defaultPipeName;
    }

    /// <summary>
    /// Order: the pipeNameOverride field when non-null, then a non-blank environment variable, then
    /// the user-scoped default computed once at class initialization.
    /// </summary>
    internal static string ResolvePipeName()
    {
        var overrideName = pipeNameOverride;
        if (overrideName != null)
        {
            return overrideName;
        }

        var environmentVariable = System.Environment.GetEnvironmentVariable(StringCache.GetString197());
        if (!string.IsNullOrWhiteSpace(environmentVariable))
        {
            return environmentVariable;
        }

        return DefaultPipeName();
    }
}
