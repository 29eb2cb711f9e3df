using System;
using Licensing;

namespace IxveLor.SDK;

/// <summary>
/// Сигнализирует о достижении лимита лицензии.
/// </summary>
public class LimitExceededException : Exception
{
    /// <summary>Код фичи, к которой относится лимит.</summary>
    private readonly string _featureCode;

    /// <summary>Символьный код самого лимита (например, <c>MAX_LAYERS</c>).</summary>
    private readonly string _limitCode;

    /// <summary>Разрешённое значение лимита по текущей лицензии.</summary>
    private readonly int _limit;

    /// <summary>Фактическое значение, которое попыталось уйти за порог.</summary>
    private readonly int _actualValue;

    public string FeatureCode => _featureCode;

    public string LimitCode => _limitCode;

    public int Limit => _limit;

    public int ActualValue => _actualValue;

    /// <summary>
    /// The message lists limitCode first and featureCode second, so keep the format arguments in
    /// that order.
    /// </summary>
    public LimitExceededException(
        string featureCode,
        string limitCode,
        int limit,
        int actualValue)
        : base(Localizer.TranslateFormat(
            "Ex.LimitExceeded",
            "Превышен лимит '{0}' для фичи '{1}': максимум {2}, запрошено {3}.",
            new object[] { limitCode, featureCode, limit, actualValue }))
    {
        _featureCode = featureCode;
        _limitCode = limitCode;
        _limit = limit;
        _actualValue = actualValue;
    }
}
