/*
 * A notification read from the API's JSON, plus display values left out of JSON: the local send
 * time, bold text while unread, and a time stamp.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TellaTra.Maui.Models;

public class Notification
{
    [JsonPropertyName("id")]
    public long ID { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
    [JsonPropertyName("sentDate")]
    public DateTime SentDate { get; set; }
    public bool HasBeenRead { get; set; }
    public int Badge { get; set; }
    public string GroupMessage { get; set; }

    [JsonIgnore]
    public DateTime LocalSentDateTime => SentDate.ToLocalTime();

    [JsonIgnore]
    public FontAttributes FontAttributes => HasBeenRead ? FontAttributes.None : FontAttributes.Bold;

    [JsonIgnore]
    public string TimeStamp => LocalSentDateTime.ToString("g", new CultureInfo(AppResources.DateCultureInfo));
}
