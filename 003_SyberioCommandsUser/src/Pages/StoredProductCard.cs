using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Last served product card, kept in the offline view store: the product together with the status
/// and licence that request saw, so the card can be shown offline as it was.
/// </summary>
public sealed class StoredProductCard
{
    public ProductDetails? Product { get; set; }

    public ProductStatusDto? Status { get; set; }

    public UserLicenseDto? License { get; set; }
}
