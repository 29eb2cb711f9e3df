namespace IxveLor.Infrastructure.Configuration;

/// <summary>Язык интерфейса, выбранный пользователем.</summary>
public enum AppLanguage
{
    Russian,
    English
}
