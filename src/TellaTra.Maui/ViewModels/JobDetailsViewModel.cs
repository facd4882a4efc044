/*
 * Shows the details of one job passed in through navigation and lets the user open, save, share or
 * translate it. The job arrives as escaped JSON through the Job query property. Each time the page
 * appears, LoadJobDetails either takes the stored saved copy or fetches fresh fields from
 * AzureService. It then builds either header labels or an HTML body for the web view, and sets the
 * icons from the job and Storage flags. IsBusy gates the commands and is switched through
 * SetIsBusy so that the buttons re-query it. Theme changes and the translate toggle rerun the same
 * load, and leaving the page may ask for a store review.
 */
using System.Text;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Plugin.StoreReview;
using TellaTra.Maui.Data;
using TellaTra.Maui.Models;
using TellaTra.Maui.Services;
using TellaTra.Maui.Utils;
using Color = Microsoft.Maui.Graphics.Color;
#nullable disable

namespace TellaTra.Maui.ViewModels;

/// <summary>
/// Shell navigation fills the Job property from the query parameter of the same name.
/// </summary>
[QueryProperty(
    nameof(Job),
    nameof(Job))]
public class JobDetailsViewModel : BaseViewModel
{
    /// <summary>
    /// Supplies the BaseUrl for the generated HTML, so relative links in the summary resolve
    /// against it.
    /// </summary>
    private readonly IDeviceManager _deviceManager;

    public JobDetailsViewModel(IDeviceManager deviceManager, AzureService azureService)
    {
        _deviceManager = deviceManager;
        _azureService = azureService;
        _applyText = "";
        IsBusy = false;
        // Open-link, more, save and share are disabled while busy; save and share are also limited
        // to Android.
        MoreCommand = new Command(OnMoreCommand, CanExecuteCommands);
        OpenLinkCommand = new Command(OnOpenLinkCommand, CanExecuteCommands);
        SaveCommand = new Command(OnSaveCommand, CanExecuteAndroidCommands);
        ShareCommand = new Command(OnShareCommand, CanExecuteAndroidCommands);
        TranslateCommand = new Command(OnTranslateCommand, CanTranslate);
    }

    /// <summary>
    /// The theme event can arrive off the UI thread, so the reload is posted to the main thread.
    /// The reload rebuilds the HTML colours for the new theme.
    /// </summary>
    private void OnRequestedThemeChanged(object s, AppThemeChangedEventArgs a) =>
        MainThread.BeginInvokeOnMainThread(OnRequestedThemeChanged);

    private async void OnRequestedThemeChanged() { await LoadJobDetails(); }

    /// <summary>
    /// A null job yields false here, so translation stays disabled until a job is loaded and known
    /// to be untranslated.
    /// </summary>
    private bool CanTranslate() { return _currentJob?.IsTranslated == false; }

    private ImageSource _translateIcon;

    public ImageSource TranslateIcon
    {
        get => _translateIcon;
        set => SetProperty(ref _translateIcon, value);
    }

    /// <summary>
    /// Write-only. The value arrives URL-escaped, so it is unescaped before being deserialized into
    /// CurrentJob.
    /// </summary>
    public string Job { set => CurrentJob = CustomJsonSerializer.Deserialize<Job>(Uri.UnescapeDataString(value)); }

    private bool CanExecuteAndroidCommands()
    {
        return DeviceInfo.Platform == DevicePlatform.Android && CanExecuteCommands();
    }

    private bool CanExecuteCommands()
    {
        return !IsBusy;
    }

    private bool CanExecuteCommands(string arg)
    {
        return CanExecuteCommands() && ShowWebView;
    }

    private Job _currentJob;

    public Job CurrentJob
    {
        get => _currentJob;
        set => SetProperty(ref _currentJob, value);
    }

    private string _saveText;

    public string SaveText
    {
        get => _saveText;
        set => SetProperty(ref _saveText, value);
    }

    private ImageSource _downloadIcon;

    public ImageSource DownloadIcon
    {
        get => _downloadIcon;
        set => SetProperty(ref _downloadIcon, value);
    }

    private string _buttonText;

    public string ButtonText
    {
        get => _buttonText;
        set => SetProperty(ref _buttonText, value);
    }

    private string _applyText;

    public string ApplyText
    {
        get => _applyText;
        set => SetProperty(ref _applyText, value);
    }

    private bool _showheader;

    public bool Showheader
    {
        get => _showheader;
        set => SetProperty(ref _showheader, value);
    }

    private bool _showWebView;

    public bool ShowWebView
    {
        get => _showWebView;
        set => SetProperty(ref _showWebView, value);
    }

    private WebViewSource _htmlSource;

    public WebViewSource HtmlSource
    {
        get => _htmlSource;
        set => SetProperty(ref _htmlSource, value);
    }

    public Command MoreCommand { get; set; }

    public Command OpenLinkCommand { get; set; }

    public Command SaveCommand { get; set; }

    public Command ShareCommand { get; set; }

    public Command TranslateCommand { get; set; }
    /// <summary>
    /// Used only to fetch the remote copy of a job whose stored data is incomplete.
    /// </summary>
    private readonly AzureService _azureService;

    private async Task LoadJobDetails()
    {
        try
        {
            SetIsBusy(true);
            var savedList = Storage.SavedJobs;
            var refresh = false;
            // A saved job that already has a link is used as stored. Otherwise the remote fields
            // are copied onto the existing instance.
            var contained =
                savedList.Any(d => d.Id == CurrentJob.Id);
            if (contained && !string.IsNullOrEmpty(_currentJob.JobLink))
                _currentJob = savedList.FirstOrDefault(d => d.Id == CurrentJob.Id);
            else
            {
                // A saved job without a link gets refreshed and is then written back to storage
                // below through RefreshSavedJob.
                refresh = contained;
                var remote = (await _azureService.GetJobAsync(_currentJob.Id, false)).Job;
                _currentJob.Title = remote.Title;
                _currentJob.JobLink = remote.JobLink;
                _currentJob.Target = remote.Target;
                _currentJob.Source = remote.Source;
                _currentJob.Showheader = remote.Showheader;
                _currentJob.Summary = remote.Summary;
                _currentJob.IsTranslated = remote.IsTranslated;
            }

            SetSavedText();
            // A Source of "1" uses the UN acronym instead of the organization name. The next line
            // blanks it unless the culture is "fr", so only French labels get the suffix.
            var org = _currentJob.Source.Equals("1", StringComparison.OrdinalIgnoreCase)
                ? AppResources.UNAcronym
                : _currentJob.Organization;
            if (AppResources.DateCultureInfo != "fr") org = "";
            // With a summary the details render as HTML; otherwise only a button label is needed,
            // chosen by Target.
            if (_currentJob.HasSummary)
            {
                LoadHtmlSource();
            }
            else
            {
                var label = (_currentJob.Target.Equals("1", StringComparison.OrdinalIgnoreCase)
                    ? AppResources.DownloadJobDetailsLabel
                    : AppResources.ViewjobDetailsLabel) + org;
                ButtonText = label;
            }

            ApplyText = AppResources.ApplyLabel + org;
            if (refresh) RefreshSavedJob(_currentJob);
            CurrentJob = _currentJob;
            SetIsBusy(false);
            // Each completed load counts towards the review thresholds used in OnDisappearing
            // until the user has reviewed.
            if (!Storage.HasReviewed) Storage.ActionCount++;

            ProcessIcons();
        }
        catch
        {
            // Any failure, including a failed remote fetch, clears the web view and shows the
            // network message. The finally block still releases the busy state.
            HtmlSource = new HtmlWebViewSource
            {
                Html = ""
            };
            await ShowToastAsync(AppResources.NetworkMessage);
        }
        finally
        {
            SetIsBusy(false);
        }
    }

    private void ProcessIcons()
    {
        // Header labels and the web view are mutually exclusive: the web view shows exactly when
        // there is a summary.
        Showheader = !_currentJob.HasSummary;
        ShowWebView = !Showheader;
        // The translate icon is only replaced when translation is possible. It shows one glyph or
        // another according to the current TranslateByGoogle setting.
        if (Storage.CanTranslate && ShowWebView && !_currentJob.IsTranslated)
        {
            TranslateIcon = Storage.TranslateByGoogle == false
                ? new FontImageSource
                {
                    Glyph =
                        "\U000F02BF",
                    FontFamily = "M"
                }
                : new FontImageSource
                {
                    Glyph =
                        "\U000F0E06",
                    FontFamily = "M"
                };
        }

        DownloadIcon = _currentJob.IsSaved == false
            ? new FontImageSource
            {
                Glyph =
                    "\U000F01DA",
                FontFamily = "M"
            }
            : new FontImageSource
            {
                Glyph =
                    "\U000F10B0",
                FontFamily = "M"
            };
        // CanTranslate depends on the job, so it is re-queried after every load or save.
        TranslateCommand.ChangeCanExecute();
    }

    private async void OnTranslateCommand()
    {
        Storage.HasChanged = true;
        IsBusy = true;
        // Flips between the Google-translated page and the local HTML, then reloads to apply it.
        Storage.TranslateByGoogle = !Storage.TranslateByGoogle;
        await LoadJobDetails();
    }

    private void LoadHtmlSource()
    {
        var sb = new StringBuilder();
        if (_currentJob.HasSummary)
        {
            var font = "";
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                font = "font-family: -apple-system,HelveticaNeue;";
            }

            var link = "";
            var color = "";
            var textColorStyle = "";
            var summary = _currentJob.Summary;
            var isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
            // In dark theme on Android, accent and text colours come from resources. Renaming the
            // summary's color= attributes to colord= makes the browser ignore its inline colours.
            if (isDarkTheme)
            {
                if (DeviceInfo.Platform == DevicePlatform.Android && Application.Current != null &&
                    Application.Current.Resources.TryGetValue("DarkAccent",
                        out var darkColor))
                    color = "color:" + ((Color)darkColor).ToHex() + ";";
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    textColorStyle = "color:#FFFFFF;";
                }


                link = color;
                summary = summary.Replace("color=", "colord=");
            }
            else
            {
                // In light theme only the organization line is coloured, with the Primary
                // resource; links keep the stylesheet's default colour.
                if (Application.Current != null && Application.Current.Resources.TryGetValue("Primary", out var c))
                    color = "color:" + ((Color)c).ToHex() + ";";
            }

            var isRTL = AppResources.DateCultureInfo.Equals("ar-AE");
            // Translation loads a remote page through the Google translate proxy instead of local
            // HTML, so the method returns before building the HTML.
            if (Storage.TranslateByGoogle && !_currentJob.IsTranslated)
            {
                var lang = AppResources.DateCultureInfo;
                // Maps the app culture to a Google language code: zh-Hans gives zh-CN, zh-Hant
                // gives zh-TW, and any other name is cut to its first two letters ("fr-FR" gives
                // "fr").
                switch (lang)
                {
                    case "zh-Hans":
                    {
                        lang = "zh-CN";
                        break;
                    }
                    case "zh-Hant":
                    {
                        lang = "zh-TW";
                        break;
                    }
                    default:
                    {
                        lang = lang.Substring(0, 2);
                        break;
                    }
                }

                // Theme colours are passed as bare hex, for example "color:#FFFFFF;" gives
                // "FFFFFF". Bools appear as True or False. The whole query is URL-encoded again so
                // it stays inside the u parameter.
                var query = $"id={_currentJob.Id}&isDark={isDarkTheme}&tc={StripAndEncode(textColorStyle)}&t={StripAndEncode(color)}" +
                            $"&l={StripAndEncode(link)}&isRtl={isRTL}&loc={lang}";
                HtmlSource = new UrlWebViewSource
                {
                    Url = $"https://translate.google.com/translate?sl=auto&tl={lang}&hl={System.Globalization.CultureInfo.CurrentCulture}&u={Keys.AzureUrl}j?" +
                          $"{System.Web.HttpUtility.UrlEncode(query)}&client=webapp"
                };
                return;
            }

            // Stylesheet for the local HTML. The body background is transparent and the text
            // colour is taken from textColorStyle, so the theme shows through; link colour comes
            // from link.
            var metaTag =
                "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"/>\r\n        <style>/* Document */\r\n:root {\r\n  color-scheme: light dark;\r\n}\r\nbody {" +
                font + "font-size: 100%;" + "padding-top: 400px;" + textColorStyle +
                "background-color: transparent;}\r\n#readOverlay {display:block;position:absolute;top:0;left:0;width:100%;}\r\n#readInner {line-height:1.4em;margin:1em auto;}\r\n#readInner a " +
                "{" + link +
                "text-decoration:none;}\r\n#readInner a:hover {text-decoration:underline;}\r\n#readInner h1 {display:block;width:100%;" +
                "border-bottom:1px solid #333;" +
                "font-size:1.2em;padding-bottom:.5em;margin-top:0;margin-bottom:.75em;}\r\n#readInner sup{line-height:.8em;}\r\n#readInner " +
                ".page-separator{clear:both;display:block;font-size:.85em;filter:alpha(opacity=20);opacity:.20;text-align:center;}\r\n#readInner " +
                "blockquote {margin-left:3em;margin-right:3em;}\r\n\r\n\r\n/* Margin */\r\n.margin-x-narrow {width:95%;}\r\n.margin-narrow {width:85%;}\r\n" +
                ".margin-medium {width:75%;}\r\n.margin-wide {width:55%;}\r\n.margin-x-wide {width:35%;}\r\n/* Override html styling attributes */\r\ntable, " +
                "tr, td { background-color: transparent !important; }\r\n</style>";
            var headerTag = "<div id=\"readOverlay\" >\r\n                            <div id=\"readInner\" class=\"margin-x-narrow \">\r\n " +
                            "                           <div>";
            sb.AppendFormat("<html><head>{0}</head><body>", metaTag);
            sb.Append(headerTag);

            // Only the organization and header lines are wrapped in the RTL div; the summary
            // follows after it closes.
            if (isRTL) sb.Append("<div dir='rtl'>");

            // The organization line carries the theme colour computed above.
            sb.AppendFormat("<span  style=\"" + color + "\" ><strong>{0}</strong></span><br />",
                _currentJob.FormattedOrg);
            // The job's own Showheader flag adds the title, plus level, duty station and deadline
            // when each is present.
            if (_currentJob.Showheader)
            {
                sb.AppendFormat(
                    "<span><strong>{0}</strong></span><br />", _currentJob.Title);
                if (!string.IsNullOrEmpty(_currentJob.Level))
                    sb.AppendFormat(
                        "<span >{0}</span><br />",
                        _currentJob.LocalizedLevel);
                if (!string.IsNullOrEmpty(_currentJob.Dutystation))
                    sb.AppendFormat(
                        "<span >{0}</span><br />",
                        _currentJob.LocalizedDutyStation);
                if (_currentJob.Deadline != null)
                    sb.AppendFormat(
                        "<span >{0}</span><br />",
                        _currentJob.LocalizedDeadline);
            }


            if (isRTL) sb.Append("</div>");

            // The summary is the dark-adjusted copy when dark theme applies. RemoveFromEnd is
            // applied to it twice with "<br/>".
            sb.AppendFormat(
                "<div style=\"width: 100%;\">{0}</div>",
                summary.RemoveFromEnd("<br/>").RemoveFromEnd("<br/>"));


            // Closes the three divs opened by headerTag.
            sb.Append("</div></div></div>");

            sb.Append(" </body></html>");
        }

        HtmlSource = new HtmlWebViewSource
        {
            Html = sb.ToString(),
            BaseUrl = _deviceManager.BaseUrl
        };
    }

    private string StripAndEncode(string color)
    {
        // Removes the CSS wrapper ("color:", "#" and trailing ";") so only the hex digits are
        // sent; an empty style encodes to an empty value.
        return System.Web.HttpUtility.UrlEncode(color.Replace("color:", "").Replace("#", "").TrimEnd(';'));
    }

    private async void OnShareCommand()
    {
        if (IsBusy)
        {
            return;
        }

        await ShareJob();
    }

    private async void OnMoreCommand()
    {
        // Without a job link there is nothing to open or share, so every platform stops here.
        if (string.IsNullOrEmpty(CurrentJob.JobLink)) return;
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            OnOpenLinkCommand();
        }
        else if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            // On iOS the options appear in an action sheet. The save option reads remove or save
            // depending on whether the job is in SavedJobs. The chosen text is matched back
            // against the same labels.
            var contained =
                Storage.SavedJobs.Any(d => d.Id == CurrentJob.Id);
            var saveText =
                contained ? AppResources.RemoveSavedJobsLabel : AppResources.SaveLabel;
            var result = await DisplayActionSheet(AppResources.MoreLabel, AppResources.CancelLabel,
                null, saveText, ApplyText, AppResources.ShareLabel);
            if (result.Equals(ApplyText, StringComparison.OrdinalIgnoreCase))
            {
                OnOpenLinkCommand();
            }
            else if (result.Equals(saveText, StringComparison.OrdinalIgnoreCase))
            {
                OnSaveCommand();
            }
            else if (result.Equals(AppResources.ShareLabel, StringComparison.OrdinalIgnoreCase))
            {
                await Task.Delay(1);
                OnShareCommand();
            }
        }
    }

    private async void OnOpenLinkCommand()
    {
        if (!string.IsNullOrEmpty(CurrentJob?.JobLink))
            await Browser.OpenAsync(CurrentJob.JobLink, BrowserLaunchMode.SystemPreferred);
    }

    /// <summary>
    /// The text is the label, then the title and organization, each on its own line ending with a
    /// period; the link goes in Uri.
    /// </summary>
    private async Task ShareJob()
    {
        var request = new ShareTextRequest
        {
            Title = AppResources.ShareLabel,
            Subject = AppResources.InterestingJobLabel,
            Text = AppResources.InterestingJobLabel2 + "\n" + CurrentJob.Title +
                   ".\n" +
                   CurrentJob.Organization + ".\n",
            Uri = CurrentJob.JobLink
        };
        await Share.RequestAsync(request);
    }

    /// <summary>
    /// Calls the base class overload with the current job, then refreshes the label and icons,
    /// which depend on IsSaved.
    /// </summary>
    private void OnSaveCommand()
    {
        OnSaveCommand(CurrentJob);
        SetSavedText();
        ProcessIcons();
    }

    /// <summary>
    /// The command states are cached, so ChangeCanExecute makes the buttons read the new IsBusy
    /// value.
    /// </summary>
    private void SetIsBusy(bool starting)
    {
        IsBusy = starting;
        MoreCommand.ChangeCanExecute();
        SaveCommand.ChangeCanExecute();
        ShareCommand.ChangeCanExecute();
    }

    private void SetSavedText()
    {
        var containsSavedItem = _currentJob.IsSaved;
        // Only Android shows a save label; other platforms get an empty string and use the action
        // sheet instead.
        SaveText = DeviceInfo.Platform == DevicePlatform.Android
            ? containsSavedItem
                ? AppResources.RemoveSavedJobsLabel
                : AppResources.SaveLabel
            : "";
    }

    public async void OnAppearing()
    {
        // Subscribed here and removed in OnDisappearing, so each appearance adds exactly one
        // handler.
        if (Application.Current != null) Application.Current.RequestedThemeChanged += OnRequestedThemeChanged;
        await LoadJobDetails();
    }

    public async void OnDisappearing()
    {
        if (Application.Current != null) Application.Current.RequestedThemeChanged -= OnRequestedThemeChanged;
        // After a review request the threshold moves to the next step (50, 100 or 200) above
        // ActionCount; for example a count of 73 sets 100. At 200 or more the user is marked as
        // reviewed, which stops further counting.
        if (Storage.CanShowReview == false)
        {
            return;
        }

        await CrossStoreReview.Current.RequestReview(false);
        if (Storage.ActionCount < 50) Storage.ActionCountMin = 50;
        else if (Storage.ActionCount < 100) Storage.ActionCountMin = 100;
        else if (Storage.ActionCount < 200) Storage.ActionCountMin = 200;
        else Storage.HasReviewed = true;
    }

    public void OnNavigated()
    {
        // Clears the busy flag directly, without re-querying the commands.
        IsBusy = false;
    }
}
