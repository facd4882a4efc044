using TellaTra.Maui.ViewModels;

namespace TellaTra.Maui.Views;

/// <summary>
/// JobDetails contains a WebView with the job description and a couple of labels with the job title,
/// duty station, deadline, level, org the job is posted under.
/// </summary>
public partial class JobDetails : BasePage
{
    public JobDetails(JobDetailsViewModel vm)
    {
        InitializeComponent();
        Title = AppResources.JobDetailsPageTitle;
        // The handlers below cast BindingContext, so it must stay a JobDetailsViewModel.
        BindingContext = vm;
        mywebview.BackgroundColor = Colors.Transparent;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((JobDetailsViewModel) BindingContext).OnAppearing();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ((JobDetailsViewModel) BindingContext).OnDisappearing();
    }

    private void Mywebview_OnNavigated(object sender, WebNavigatedEventArgs e)
    {
        ((JobDetailsViewModel) BindingContext).OnNavigated();
    }

    /// <summary>
    /// WebView_OnNavigating checks if the URL of the link the user clicked on
    /// is does not contain Azure or is not about:blank (unfortunately this URL is loaded when you load HTML
    /// into the WebView), it will open a browser and load the URL so it does not get loaded inside the app.
    /// This is useful when someone clicks a Url that is not a Url of a job post.
    /// </summary>
    private async void WebView_OnNavigating(object sender, WebNavigatingEventArgs e)
    {
        // These URLs load inside the WebView, so returning without setting Cancel lets them
        // through. about:blank appears whenever HTML is loaded directly.
        if (e.Url == "about:blank" || e.Url.Contains("azurewebsites") || e.Url.StartsWith("file", StringComparison.OrdinalIgnoreCase) || e.Url.Contains("file/") || e.Url.Contains("file:"))
            return;

        // Cancel is set first so the link never opens in the app, even when the URL is malformed
        // or the browser launch throws.
        e.Cancel = true;
        try
        {
            // Relative or malformed URLs are dropped without notice.
            if (Uri.IsWellFormedUriString(e.Url, UriKind.Absolute))
                await Browser.OpenAsync(new Uri(e.Url), BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception)
        {
            // Ignored
        }
    }
}
