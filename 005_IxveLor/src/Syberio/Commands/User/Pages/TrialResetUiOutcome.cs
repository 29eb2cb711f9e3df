/*
 * Lists UI outcomes of a trial reset; Success is the default value.
 */
using IxveLor.AutoCAD.Plugin.Commands.User;
using Syberio.Commands.User.Activation;

namespace Syberio.Commands.User.Pages;

public enum TrialResetUiOutcome
{
    Success,
    NotAvailable,
    TrialNotFound,
    Error
}
