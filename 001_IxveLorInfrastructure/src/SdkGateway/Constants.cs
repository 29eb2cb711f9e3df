namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>Имена процессов хоста AutoCAD.</summary>
public static class Constants
{
    /// <summary>Настольный AutoCAD.</summary>
    public const string AutoCadHostProcessName = "acad";

    /// <summary>Консольный хост AutoCAD без окна; он тоже держит файлы пакетов.</summary>
    public const string LegacyAutoCadHostProcessName = "accoreconsole";
}
