namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>Поле формы смены пароля, к которому относится ошибка.</summary>
public enum ChangePasswordField
{
    Current,
    New,
    Confirm
}
