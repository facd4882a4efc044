/*
 * Ad banner view holding its placement type and load flags; MauiProgram maps it to
 * AdmobBannerHandler.
 */
namespace TellaTra.Maui.Controls;

public enum BannerType
{
    Anchored = 1,
    Inline = 2
}

public class AdmobBanner : View
{
    public BannerType Type { get; set; } = BannerType.Anchored;

    public bool IsLoading { get; set; }

    public bool IsAdLoaded { get; set; }
}
