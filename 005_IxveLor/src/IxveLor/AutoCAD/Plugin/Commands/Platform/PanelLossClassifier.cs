/*
 * Enumerates panel reply outcomes and the break or recovery report actions.
 */
#nullable enable

namespace IxveLor.AutoCAD.Plugin.Commands.Platform;

public enum PanelReply
{
    NoAnswer,
    Ok,
    NotRegistered,
    OtherError
}

public enum PanelLossAction
{
    None,
    ReportBreak,
    ReportRecovery
}
