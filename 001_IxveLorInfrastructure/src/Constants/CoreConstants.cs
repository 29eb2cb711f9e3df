namespace IxveLor.Infrastructure;

/// <summary>Общие литералы диагностики.</summary>
public static class CoreConstants
{
    /// <summary>Байт хеша — две строчные шестнадцатеричные цифры.</summary>
    public const string HexByteFormat = "x2";
}

/// <summary>Общие подписи журналов и сигналов.</summary>
public static class CoreResources
{
    /// <summary>Подстановка, когда значение (файл, член, версия) неизвестно.</summary>
    public const string StatusCurrent = "unknown";
}

/// <summary>Имена мест вызова, под которыми пишутся журналы.</summary>
public static class CallSiteLit
{
    public const string LicenseInvalidProductActionProduceId = "ProductKeyUnknownReport";
}

/// <summary>Форматы имён файлов лицензий и соглашений.</summary>
public static class LicenseFileNames
{
    /// <summary>Идентификатор в имени файла — GUID из 32 цифр без дефисов.</summary>
    public const string HwidGuidFormat = "N";
}
