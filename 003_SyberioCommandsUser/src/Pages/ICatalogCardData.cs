namespace Syberio.Commands.User.Pages;

/// <summary>The data a catalog card is drawn from (ProductCardViewModel); nothing reads it through this type yet.</summary>
public interface ICatalogCardData
{
}
