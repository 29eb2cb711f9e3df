/*
 * Holds optional search text and status filters, each null when not set.
 */
namespace IxveLor.Infrastructure.ApiClient;

public class DeveloperProductFilter
{
    public string? SearchQuery { get; set; }
    public string? Status { get; set; }
}
