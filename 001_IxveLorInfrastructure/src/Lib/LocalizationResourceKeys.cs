namespace IxveLor.Infrastructure.Lib;

/// <summary>Ключи общих строк интерфейса; значение равно имени.</summary>
public static class LocalizationResourceKeys
{
    public const string OperationAlreadyRunning = "OperationAlreadyRunning";
}
