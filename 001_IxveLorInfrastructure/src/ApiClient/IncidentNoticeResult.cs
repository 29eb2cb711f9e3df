/*
 * The reply to a sent notice: an outcome string, a letter count, and the studios reached. The
 * studios list starts empty, so it is non-null unless the JSON sends null.
 */
namespace IxveLor.Infrastructure.ApiClient
{
    public class IncidentNoticeResult
    {
        [System.Text.Json.Serialization.JsonPropertyName("outcome")]
        public string Outcome { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("letters")]
        public int Letters { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("studios")]
        public System.Collections.Generic.List<IncidentStudioRow> Studios { get; set; }
            = new System.Collections.Generic.List<IncidentStudioRow>();
    }
}
