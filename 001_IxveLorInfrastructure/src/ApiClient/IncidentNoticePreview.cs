/*
 * Holds the list of studios a notice would go to, deserialized from the "studios" key.
 */
namespace IxveLor.Infrastructure.ApiClient
{
    public class IncidentNoticePreview
    {
        [System.Text.Json.Serialization.JsonPropertyName("studios")]
        public System.Collections.Generic.List<IncidentStudioRow> Studios { get; set; }
            = new System.Collections.Generic.List<IncidentStudioRow>();
    }
}
