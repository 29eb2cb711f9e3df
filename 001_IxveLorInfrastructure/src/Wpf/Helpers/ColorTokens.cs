namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>Ключи кистей темы для документов и диалогов, собираемых в коде.</summary>
public static class ColorTokens
{
    public const string TextPrimaryBrushKey = "TextPrimary";

    public const string ThemeDialogBgBrushKey = "ThemeDialogBg";
}
