namespace IxveLor.Infrastructure.Configuration;

/// <summary>Тема интерфейса, выбранная пользователем; System следует теме Windows.</summary>
public enum AppTheme
{
    Dark,
    Light,
    System
}
