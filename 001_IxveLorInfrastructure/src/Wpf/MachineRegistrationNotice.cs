using System.Windows;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Показывает общий отказ от регистрации машины.
///
/// <para>
/// «Отказ» и «ещё не опознана» — разные вещи, и на одно сообщение их сводить нельзя.
/// </para>
/// </summary>
public static class MachineRegistrationNotice
{
    public static bool EnsureRegistered(MachineRegistrationResult result)
    {
        // A registered machine shows no dialog; only failed outcomes reach the message below.
        if (result.IsRegistered) return true;

        var loc = LocalizationService.Instance;

        var message = result.Outcome switch
        {
            MachineRegistrationOutcome.HardwareIdUnavailable
                => string.Format(loc.GetString("Install_HardwareIdUnavailable"), result.Detail),
            MachineRegistrationOutcome.NotIdentifiedYet =>
                loc.GetString("Install_MachineNotIdentifiedYet"),
            _ => result.Detail == "MACHINES_PER_USER_LIMIT_EXCEEDED"
                ? loc.GetString("Install_MachinesPerUserLimitExceeded")
                : loc.GetString("Install_MachineRegistrationRefused"),
        };

        ThemedMessageDialog.Show(message, loc.GetString("Common_Error"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
        // false means the caller should not go on as if the machine were registered.
        return false;
    }
}
