/*
 * The request carries a confirmation text, and the result reports deleted and archived product
 * counts, deleted releases and failure messages.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public class ResetTestDataRequest
{
    [JsonPropertyName("confirmationText")]
    public string ConfirmationText { get; set; } = string.Empty;
}

public class ResetTestDataResult
{
    [JsonPropertyName("productsDeleted")]
    public int ProductsDeleted { get; set; }

    [JsonPropertyName("productsArchived")]
    public int ProductsArchived { get; set; }

    [JsonPropertyName("releasesDeleted")]
    public int ReleasesDeleted { get; set; }

    /// <summary>
    /// Empty by default when the payload omits it.
    /// </summary>
    [JsonPropertyName("failures")]
    public List<string> Failures { get; set; } = new();
}
