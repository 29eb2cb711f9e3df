/*
 * Defines payment history filters and receipt cell kinds; All and None are the zero defaults a new
 * variable gets.
 */
using System.Runtime.CompilerServices;
using IxveLor.AutoCAD.Plugin.Commands.User.Profile;
using Syberio.Commands.User.Profile;
using Theme = IxveLor.AutoCAD.Plugin.Commands.App.PluginTheme;

namespace Syberio.Commands.User.Billing;

public enum PaymentHistoryFilter
{
    All,
    AwaitingPayment,
    Refunds
}

public enum ReceiptCell
{
    None,
    Receipt,
    Pay
}
