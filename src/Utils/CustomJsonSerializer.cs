/*
 * One shared reader that ignores name case, so a "title" key fills Title.
 */
using System.Text.Json;

namespace TellaTra.Maui.Utils;

public static class CustomJsonSerializer
{
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
