/*
 * Holds one search criterion of a user, with text filters and a numeric id mapped to lowercase
 * JSON keys. userid and delete have no name attribute and use their own names as keys.
 */
using System.Text.Json.Serialization;

namespace TellaTra.Maui.Models;

public class UserCriterion
{
    [JsonPropertyName("title")]
    public string Title { get; set; }
    [JsonPropertyName("organization")]
    public string Organization { get; set; }
    [JsonPropertyName("jobfamily")]
    public string Jobfamily { get; set; }
    [JsonPropertyName("recruitmenttype")]
    public string RecruitmentType { get; set; }
    [JsonPropertyName("joblevel")]
    public string Joblevel { get; set; }
    [JsonPropertyName("dutystation")]
    public string Dutystation { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("id")]
    public long Id { get; set; }
    public long userid { get; set; }
    public bool delete { get; set; }
}
