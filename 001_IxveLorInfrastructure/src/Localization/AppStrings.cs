using System.Globalization;

namespace IxveLor.Localization;

/// <summary>Тексты сигналов диагностики: они уходят на сервер и не переводятся.</summary>
public static class AppText
{
    /// <summary>{0} — код отказа, {1} — версия SDK.</summary>
    public const string LocalRefusalSummary = "local refusal {0} · sdk {1}";
}

/// <summary>Подстановка в тексты <see cref="AppText"/> без учёта языка машины.</summary>
public static class AppStrings
{
    public static string Format(string format, params object?[] args) =>
        string.Format(CultureInfo.InvariantCulture, format, args);
}
