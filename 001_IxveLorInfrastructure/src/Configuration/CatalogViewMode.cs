namespace IxveLor.Infrastructure.Configuration;

/// <summary>Вид каталога: карточки или список.</summary>
public enum CatalogViewMode
{
    Cards,
    List
}
