namespace IxveLor.Infrastructure;

/// <summary>
/// Какое приложение запущено. Имя члена входит в имена файлов приложения.
/// </summary>
public enum AppType
{
    User,
    AutoCad,
}
