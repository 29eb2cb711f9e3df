namespace IxveLor.Infrastructure.Wpf
{
    /// <summary>
    /// Theme resource keys for brushes set from code (SetResourceReference), the same keys the
    /// XAML reaches through DynamicResource.
    /// </summary>
    public static class ColorTokens
    {
        public const string TextPrimaryBrushKey = "TextPrimary";
        public const string ThemeDialogBgBrushKey = "ThemeDialogBg";
    }
}
