namespace TellaTra.Maui.Data;

public static class Keys
{
    /// <summary>The app's web API: the production server unless the host points it elsewhere.</summary>
    public static string AzureUrl { get; set; } = "https://tellatra.azurewebsites.net/";
}
