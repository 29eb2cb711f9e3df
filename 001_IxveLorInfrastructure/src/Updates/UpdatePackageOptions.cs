namespace IxveLor.Infrastructure.Updates;

/// <summary>Как скачивается пакет установщика панели по цепочке обновления.</summary>
public sealed class UpdatePackageOptions
{
    /// <summary>Ключ сессии для скачки с сервера (токен доступа); null — скачка без него.</summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Пакет не новее установленной версии отклоняется (правило обновления); false — принимается
    /// та же версия, что стоит (починка).
    /// </summary>
    public bool RejectDowngradeOverride { get; set; } = true;
}
