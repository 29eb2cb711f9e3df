namespace IxveLor.SDK.Telemetry;

public enum UsageSubmitOutcome
{
    Unknown = 0,
    Stored = 1,
    /// <summary>Телеметрия выключена/согласие не GRANTED — санкционированный исход, не ошибка.</summary>
    NotConsented = 2,
    Invalid = 3,
    /// <summary>Транспорт/служба недоступны — метрика потеряна.</summary>
    Failed = 4,
}
