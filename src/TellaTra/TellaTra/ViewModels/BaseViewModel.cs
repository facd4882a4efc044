/*
 * Base for the app's view models: it raises property-change notifications through SetProperty,
 * keeps ShowAds in step with the stored ad setting, and wraps dialogs, toasts and Shell navigation
 * for subclasses. It also holds two shared flows. The first buys or restores an ad-removal
 * subscription through an IAB object. The second toggles a job's saved state, which rewrites the
 * stored saved-job list, schedules or cancels a local reminder, and raises the static OnJobSaved
 * event.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Web;
using System.Text.Json;
using TellaTra.Maui.Models;
using TellaTra.Maui.Data;
using TellaTra.Maui.Utils;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Plugin.LocalNotification;
using Microsoft.Maui.Graphics;
using TellaTra.Maui.Services;
using System.Globalization;

namespace TellaTra.Maui.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The event is static, so subscribers hear saves from any view model; the sender passed is
        /// a new object, not the view model.
        /// </summary>
        public static event EventHandler OnJobSaved;
        public Command OKCommand { get; set; }
        private bool _isBusy;
        private bool _showAds;
        private bool _isPurchasing;

        public BaseViewModel()
        {
            IsPurchasing = false;
            OKCommand = new Command(OnOKCommand);
            ShowAds = Storage.ShouldShowAds;

            // The storage handler holds only a weak reference, so a subscribed view model can
            // still be collected, and the first event after collection removes the handler.
            // Declaring onShowAdChanged before assigning it lets the lambda unsubscribe itself.
            var viewModel = new WeakReference<BaseViewModel>(this);
            EventHandler onShowAdChanged = null;
            Storage.OnShowAdChanged += onShowAdChanged = (object o, EventArgs args) =>
            {
                if (viewModel.TryGetTarget(out var target)) target.ShowAds = Storage.ShouldShowAds;
                else Storage.OnShowAdChanged -= onShowAdChanged;
            };
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public bool ShowAds
        {
            get => _showAds;
            set => SetProperty(ref _showAds, value);
        }

        public bool IsPurchasing
        {
            get => _isPurchasing;
            set => SetProperty(ref _isPurchasing, value);
        }


        protected async Task ShowToastAsync(string text)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            // Shows a short toast with text size 14; the token source is never cancelled, so the
            // toast runs its full duration.
            var toast = Toast.Make(text, ToastDuration.Short, 14);
            await toast.Show(cancellationTokenSource.Token);
        }

        private string SelectedOption { get; set; }
        public void HidePopus()
        {
            IsPurchasing = false;
        }

        /// <summary>
        /// Serializing to JSON and then URL-encoding lets any object travel as a Shell query string
        /// value. Null gives an empty string, which the receiver sees as an empty parameter.
        /// </summary>
        protected string SerializeObject(object? args)
        {
            if (args == null)
            {
                return string.Empty;
            }

            return HttpUtility.UrlEncode(JsonSerializer.Serialize(args));
        }

        public void OnOKCommand()
        {
            HidePopus();
        }

        /// <summary>
        /// These three helpers go through the current main page and return null instead of a task
        /// when there is no application or main page.
        /// </summary>
        protected Task DisplayAlert(string title, string message, string cancel)
        {
            return Application.Current?.MainPage?.DisplayAlert(title, message, cancel);
        }

        protected Task<bool> DisplayConfirm(string title, string message, string accept, string cancel)
        {
            return Application.Current?.MainPage?.DisplayAlert(title, message, accept, cancel);
        }

        protected Task<string> DisplayActionSheet(string title, string cancel, string? destruction, params string[] buttons)
        {
            return Application.Current?.MainPage?.DisplayActionSheet(title, cancel, destruction, buttons);
        }

        /// <summary>
        /// Null or empty ids are ignored; otherwise the method opens the job list route in
        /// notification mode, passing the mode as its integer value.
        /// </summary>
        protected async Task OnNotificationOpened(string clickedNotificationId)
        {
            if (!string.IsNullOrEmpty(clickedNotificationId))
            {
                await Shell.Current.GoToAsync($"NewJobsList?NotificationId={clickedNotificationId}&Mode={(int)JobListMode.Notification}");
            }
        }

        /// <summary>
        /// IsPurchasing is true while the store query, the sheet and the purchase run, and it is
        /// set back to false on each return path in this method.
        /// </summary>
        public async Task PurchaseAsync(IAB iab)
        {
            string res = "";

            IsPurchasing = true;
            (bool success, string inApp1M, string inApp3M, string inApp12M) = await iab.GetSubscriptionInfoAsync();
            if (success)
            {
                // The sheet lists the three subscription labels returned by the store plus a
                // restore entry; the chosen text is matched back to a product id below.
                string answer = await DisplayActionSheet(AppResources.RemoveAdsLabel, AppResources.CancelLabel, null, inApp1M, inApp3M, inApp12M, AppResources.RestorePurchasesLabel);

                // A null or empty answer, or the literal text Cancel compared without case, ends
                // the flow without any alert.
                if (string.IsNullOrEmpty(answer) || answer.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
                {
                    IsPurchasing = false;
                    return;
                }

                SelectedOption = "";
                if (answer.Equals(inApp1M, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedOption = "com.solviren.tellatra1m";
                }
                else if (answer.Equals(inApp3M, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedOption = "com.solviren.tellatra3m";
                }
                else if (answer.Equals(inApp12M, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedOption = "com.solviren.tellatra12m";
                }
                else if (answer.Equals(AppResources.RestorePurchasesLabel, StringComparison.OrdinalIgnoreCase))
                {
                    // The restored flag is cleared before restoring, and the message the store
                    // returns is shown in the final alert.
                    await Storage.SetIsRestored(false);
                    res = await iab.RestoreAllPurchasesAsync();
                }

                if (!string.IsNullOrEmpty(SelectedOption))
                {
                    // A subscription choice needs a second confirmation; declining ends the flow
                    // before any purchase call.
                    if (!await DisplayConfirm(AppResources.SubscriptionLabel, AppResources.FreeTrialios, AppResources.OKLabel, AppResources.CancelLabel))
                    {
                        IsPurchasing = false;
                        return;
                    }
                }

                if (!string.IsNullOrEmpty(SelectedOption))
                {
                    res = await iab.MakeSubsPurchase(SelectedOption);
                }
            }
            else
            {
                // When the store info fails, the message names the store for the current platform.
                res = DeviceInfo.Platform == DevicePlatform.Android ? AppResources.PlayStoreUnavailableLabel : AppResources.AppStoreUnavailableLabel;
            }

            if (!string.IsNullOrEmpty(res))
            {
                await DisplayAlert(AppResources.AppName, res, AppResources.OKLabel);
            }

            IsPurchasing = false;
        }

        /// <summary>
        /// Replaces the stored copy of a saved job with this one while keeping the stored Index,
        /// which is also the job's reminder notification id. The job must already be saved, since
        /// First throws when no entry has its Id.
        /// </summary>
        protected void RefreshSavedJob(Job job)
        {
            var savedJobs = Storage.SavedJobs;
            job.Index = savedJobs.First(d => d!.Id == job.Id).Index;
            savedJobs.RemoveAll(d => d!.Id == job.Id);
            savedJobs.Add(job);
            Storage.SavedJobs = savedJobs;
        }

        /// <summary>
        /// Toggles the job's saved state. A saved job is removed and its reminder cancelled; an
        /// unsaved one is added with a new index and, if it has a deadline, a reminder. The list is
        /// then written back, OnJobSaved fires, and an alert reports the outcome.
        /// </summary>
        public async void OnSaveCommand(Job job)
        {
            var msg = AppResources.SavedJobPostingLabel;
            int index = 1;
            var notifier = LocalNotificationCenter.Current;
            var savedJobs = Storage.SavedJobs;

            if (job.IsSaved)
            {
                msg = AppResources.UnSavedJobPostingLabel;
                // The index also served as the notification id when the reminder was scheduled, so
                // it identifies what to cancel.
                index = job.Index;
                savedJobs.RemoveAll(d => d!.Id == job.Id);
                if (index > 0)
                {
                    notifier.Cancel(index);
                }
            }
            else
            {
                if (savedJobs.Any())
                {
                    // The new index is one above the highest saved one, so saved indices 1 and 4
                    // give 5; an empty list keeps 1.
                    index = savedJobs.Max(d => d.Index) + 1;
                }
                job.Index = index;
                savedJobs.Add(job);

                if (job.Deadline.HasValue)
                {
                    bool notify = await LocalNotificationCenter.Current.AreNotificationsEnabled();  // Used to check if user has given permission to send notificaitons
                    // Permission is requested only when notifications are not yet enabled; if it
                    // is still refused, the job is saved without a reminder.
                    if (!notify)
                    {
                        notify = await LocalNotificationCenter.Current.RequestNotificationPermission();
                    }
                    if (notify)
                    {
                        // The reminder is set for 09:00 local time on the day before the deadline,
                        // whatever the deadline's time of day. If that moment has already passed,
                        // no reminder is scheduled and the message gets no reminder text.
                        DateTime notifyTime = job.Deadline.Value.Date.AddDays(-1).Add(new TimeSpan(9, 0, 0));

                        if (notifyTime > DateTime.Now)
                        {
                            msg += $" {AppResources.JobReminderLabel}({notifyTime.ToString("F", new CultureInfo(AppResources.DateCultureInfo))})";

                            var color = Colors.LightBlue;
                            // The Android notification uses the app's Primary resource colour when
                            // present, and light blue otherwise.
                            if (Application.Current != null)
                            {
                                if (Application.Current.Resources.TryGetValue("Primary", out var s))
                                    color = (Color)s;
                            }

                            // NotificationId is the saved index so the reminder can be cancelled
                            // on unsave, and ReturningData holds the job id.
                            var request = new NotificationRequest
                            {
                                NotificationId = index,
                                Title = AppResources.AppName,
                                Description = AppResources.SaveDeadlineLabel + " " + (job.Deadline.Value.ToString("dd-MMM-yyyy", new CultureInfo(AppResources.DateCultureInfo))),
                                ReturningData = job.Id,
                                Schedule = new NotificationRequestSchedule
                                {
                                    NotifyTime = notifyTime
                                },
                                Android = new Plugin.LocalNotification.AndroidOption.AndroidOptions()
                                {
                                    IconSmallName = new(
                                        ResourceName: "appicon",
                                        ResourceType: "mipmap"),
                                    Color = new(color.ToInt())
                                }
                            };

                            await notifier.Show(request);
                        }
                    }
                }
            }

            // The list is written back once, after both branches, so storage receives the add or
            // removal even when no reminder was scheduled.
            Storage.SavedJobs = savedJobs;

            OnJobSaved?.Invoke(new object(), EventArgs.Empty);
            await DisplayAlert(AppResources.SaveLabel, msg, AppResources.OKLabel);
        }

        /// <summary>
        /// Returns false and changes nothing when the value is equal under the default comparer.
        /// Otherwise it stores the value, runs onChanged, then raises PropertyChanged with the
        /// caller's property name.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
                [CallerMemberName] string propertyName = "", Action? onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
