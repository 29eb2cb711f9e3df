namespace IxveLor.Infrastructure.Wpf;

/// <summary>Тон плашки статуса (цвет фона и текста берётся из темы).</summary>
public enum BadgeTone
{
    Neutral,
    Muted,
    Active,
    Green,
    Blue,
    Info,
    Warning,
    Error,
    Expired
}
