using App.ErrorReporting;

namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>
    /// Reads a panel pipe reply into a Net48-testable verdict.
    /// </summary>
    /// <remarks>
    /// The panel answers every pipe command through
    /// PanelPipeRelay.PublishCommandReply. The plugin's copy of the reply checks
    /// only a top-level success flag, and PublishColors ignored the flag entirely:
    /// a panel whose dock registration had died answered the colour push with
    /// success false, and the plugin reported the push as delivered. That is how
    /// the .NET 10 panel's "not registered" path kept telling the platform it was
    /// paired after the plugin unloaded (2026-05-06 evidence; Manage dogfood 2026-05-07).
    ///
    /// Kept apart from AutoCadEventNotifier, which has no behaviour to compile
    /// under Net48, so this contract is testable from the Net48 test runner.
    /// </remarks>
    public static class PanelReplyReader
    {
        /// <summary>
        /// The panel's own code when a reply arrives at a panel registered for
        /// no platform. Same meaning as AutoCAD's ERR_PLUGIN_NOT_REGISTERED.
        /// </summary>
        public const string PluginNotRegisteredCode = "PLUGIN_NOT_REGISTERED";

        /// <summary>Classifies a panel's reply.</summary>
        public static PanelReply Classify(string json)
        {
            // Ordered: an unsuccessful reply is always at least OtherError, and
            // only the recognised "no live registration" shape asks for a re-register.
            if (string.IsNullOrEmpty(json))
            {
                // Null or empty text means the panel sent nothing back, the same outcome the
                // heartbeat treats as a missed ping.
                return PanelReply.NoAnswer;
            }

            JsonHelper.JsonValue envelope = JsonHelper.Parse(json);
            if (envelope == null || envelope.GetKind() != JsonHelper.JsonKind.Object)
            {
                // Text that parses to anything but a JSON object is an error, never an absent
                // answer.
                return PanelReply.OtherError;
            }

            // A missing or non-boolean success member defaults to false, so only an explicit true
            // counts as Ok.
            if (envelope.GetMember("success").AsBool(false))
            {
                return PanelReply.Ok;
            }

            // The code is compared case-insensitively; any other or missing code on a failed reply
            // falls through to OtherError.
            if (string.Equals(envelope.GetMember("errorCode").AsString(), PluginNotRegisteredCode,
                System.StringComparison.OrdinalIgnoreCase))
            {
                return PanelReply.NotRegistered;
            }

            return PanelReply.OtherError;
        }
    }
}
