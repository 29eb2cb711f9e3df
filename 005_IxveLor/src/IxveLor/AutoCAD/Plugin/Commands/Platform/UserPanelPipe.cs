namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>
    /// The user panel's gateway pipe, which the plug-in connects to for register, heartbeat and unregister.
    /// </summary>
    internal static class UserPanelPipe
    {
        /// <summary>The name the SDK computes (its Licensing/PipeDefaults.cs, compiled in), where the panel listens.</summary>
        public static string Name() => global::Licensing.PipeDefaults.ResolvePipeName();
    }
}
