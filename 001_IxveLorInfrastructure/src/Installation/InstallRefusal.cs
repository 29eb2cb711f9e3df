namespace IxveLor.Infrastructure.Installation;

/// <summary>Что пользователь выбрал после отказа в установке.</summary>
public enum InstallRefusalAction
{
    /// <summary>
    /// Closed is the default, so no choice is read as dismissing the dialog.
    /// </summary>
    Closed,
    StartTrial,
    ShowPlans,
    UpdateApp,
    Retry,
}

/// <summary>Что предлагается пользователю после отказа в установке.</summary>
public enum InstallRefusalOffer
{
    /// <summary>
    /// None is the default, so nothing is offered unless set.
    /// </summary>
    None,
    Trial,
    Plans,
    AppUpdate,
    Retry,
}
