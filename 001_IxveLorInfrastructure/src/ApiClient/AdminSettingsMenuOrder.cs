namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Порядок меню «Настроек»: (ключ заголовка группы, ключ пункта, ключ секции модели). Группы и пункты
/// следуют порядку источника (<see cref="AdminSettingsExpandableMenu.Build"/>).
/// </summary>
public static class AdminSettingsMenuOrder
{
    /// <summary>
    /// Entry order here is the menu order; consecutive entries sharing a group title key form one
    /// group.
    /// </summary>
    public static IReadOnlyList<(string GroupTitleKey, string ItemKey, string SectionKey)> Layout { get; } =
    [
        ("AdminSettings_GroupReferences", "NavAutoCAD", "Admin_NavAutoCAD"),
        ("AdminSettings_GroupReferences", "NavOS", "Admin_NavOS"),
        ("AdminSettings_GroupReferences", "NavCategories", "Admin_NavCategories"),
        ("AdminSettings_GroupReferences", "NavTags", "Admin_NavTags"),
        ("AdminSettings_GroupMoney", "NavCommission", "AdminSettings_MoneyItem"),
        ("AdminSettings_GroupSystem", "NavGeneral", "AdminSettings_RegistrationItem"),
        ("AdminSettings_GroupSystem", "NavNotifications", "Admin_NavNotifications"),
    ];
}
