/*
 * Maps user and device registration data, plus a location check result, to JSON. JsonPropertyName
 * fixes each key's exact spelling, since the keys mix upper, lower and camel case.
 */
using System.Text.Json.Serialization;

namespace TellaTra.Maui.Models;

public class User
{
    [JsonPropertyName("ID")]
    public string Id { get; set; }
    [JsonPropertyName("UUID")]
    public string Uuid { get; set; }
    [JsonPropertyName("Offset")]
    public string Offset { get; set; }
    [JsonPropertyName("hub")]
    public string Hub { get; set; }
    [JsonPropertyName("PNShandle")]
    public string PNShandle { get; set; }
    [JsonPropertyName("installationId")]
    public string InstallationId { get; set; }
    [JsonPropertyName("locale")]
    public string Locale { get; set; }
}

public class UserLocation
{
    [JsonPropertyName("is_request_in_eea_or_unknown")]
    public bool IsRequestInEeaOrUnknown { get; set; }
}
