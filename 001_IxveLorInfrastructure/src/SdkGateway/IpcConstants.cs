namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// The gateway pipe the SDK connects to. The name is worked out by the SDK's own code (its
/// Licensing/PipeDefaults.cs, compiled into this assembly as well): the hidden per-user prefix plus the
/// user's SID, or the SDK's override variable when it is set, so the panel always listens where the SDK looks.
/// </summary>
public static class IpcConstants
{
    public static string PipeName => global::Licensing.PipeDefaults.ResolvePipeName();
}
