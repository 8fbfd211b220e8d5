using System.Text.Json.Serialization;

namespace TelneVia.Services;

/// <summary>
/// The banner announcement the server publishes. Only an active one is shown, and only until its
/// Id is dismissed. Type picks the icon colour ("update", "info", anything else). Strings default to
/// empty, so a field the server leaves out shows as nothing rather than null.
/// </summary>
public sealed class AnnouncementInfo
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("active")] public bool Active { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
    [JsonPropertyName("cta_text")] public string CtaText { get; set; } = "";
    [JsonPropertyName("cta_url")] public string CtaUrl { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
}
