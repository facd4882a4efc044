/*
 * Calls the app's web API at Keys.AzureUrl plus a path, either GET with a query string or POST
 * with a JSON body, and reads each JSON reply case-insensitively through one shared HttpClient.
 */
using System.Net.Http.Json;
using TellaTra.Maui.Utils;

namespace TellaTra.Maui.Data;

public class MobileServiceClient
{
    static readonly HttpClient Http = new();

    public async Task<T> GetDataAsync<T>(string path, Dictionary<string, string> parameters)
    {
        // Keys and values are URL-escaped and a null value is sent as empty: {"q": "a b"} gives
        // "q=a%20b".
        var query = string.Join("&", parameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value ?? "")}"));
        using var response = await Http.GetAsync($"{Keys.AzureUrl}{path}?{query}");
        return await ReadAsync<T>(response);
    }

    public Task<bool> PostItemAsync<T>(string path, T item) => PostItemAsync<T, bool>(path, item);

    public async Task<TResult> PostItemAsync<T, TResult>(string path, T item)
    {
        using var response = await Http.PostAsJsonAsync(Keys.AzureUrl + path, item);
        return await ReadAsync<TResult>(response);
    }

    static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        // A non-success status throws before the body is read.
        response.EnsureSuccessStatusCode();
        return CustomJsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync());
    }
}
