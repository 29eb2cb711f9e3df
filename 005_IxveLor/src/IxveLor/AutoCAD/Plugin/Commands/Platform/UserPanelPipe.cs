namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>
    /// The user panel's gateway pipe, which the plug-in connects to for register, heartbeat and unregister.
    /// </summary>
    internal static class UserPanelPipe
    {
        /// <summary>Same name as the SDK's gateway (Licensing.UserScope.GatewayName).</summary>
        private const string GatewayName = "IxveLor.UserPanel.LicenseGateway";

        public static string Name() => GatewayName;
    }
}
