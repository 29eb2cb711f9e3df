namespace IxveLor.Infrastructure.Wpf.Theme;

/// <summary>Ключи кистей темы (Themes/Light.xaml, Themes/Dark.xaml) для ссылок из кода.</summary>
public static class ThemeKeys
{
    public const string SuccessBrush = "SuccessGreen";

    public const string MutedTextBrush = "MutedText";
}
