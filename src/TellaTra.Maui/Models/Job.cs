/*
 * Describes a job posting read from JSON with System.Text.Json, plus display-only properties
 * marked JsonIgnore that views bind to. The display values are computed on every read from the
 * posting's fields, from AppResources labels and culture, and from Storage state such as saved
 * jobs and translation support. AdIndex, IsVisible and the save-related properties raise
 * PropertyChanged so that bound views refresh. The other computed values send no notice when their
 * inputs change. JobListResult and JobResult wrap either a list of jobs or a single job under the
 * JSON key "Content", together with flags sent alongside.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using TellaTra.Maui.Data;

namespace TellaTra.Maui.Models
{
    public class Job : INotifyPropertyChanged
    {
        
        [JsonPropertyName("id")]
        public string Id { get; set; }
        [JsonPropertyName("title")]
        public string Title { get; set; }
        [JsonPropertyName("summary")] 
        public string Summary { get; set; }
        [JsonPropertyName("organization")]
        public string Organization { get; set; }
        [JsonPropertyName("dutystation")]
        public string Dutystation { get; set; }
        [JsonPropertyName("deadline")]
        public DateTime? Deadline { get; set; }
        [JsonPropertyName("postedDate")]
        public DateTime? PostedDate { get; set; }
        [JsonPropertyName("jobLink")]
        public string JobLink { get; set; }
        [JsonPropertyName("target")]
        public string Target { get; set; }
        [JsonPropertyName("level")]
        public string Level { get; set; }
        [JsonPropertyName("showheader")]
        public bool Showheader { get; set; }
        [JsonPropertyName("source")]
        public string Source { get; set; }
        [JsonPropertyName("fullOrgName")]
        public string FullOrgName { get; set; }
        [JsonPropertyName("isTranslated")]
        public bool IsTranslated { get; set; }
        
        /// <summary>
        /// Index has no JsonIgnore or name attribute, so it is read and written under its own
        /// property name.
        /// </summary>
        public int Index { get; set; }
        [JsonIgnore]
        public bool IsAd { get; set; }

        private int _adIndex = -1;
        [JsonIgnore]
        public int AdIndex
        {
            get => _adIndex; 
            // The setter raises PropertyChanged only when the value actually changes, so assigning
            // the same index twice notifies nobody.
            set
            {
                if (_adIndex == value)
                    return;
     
                _adIndex = value;
                OnPropertyChanged();
            }
        }

        private bool _isVisible = true;
        [JsonIgnore]
        public bool IsVisible
        {
            get => _isVisible;
            // Defaults to true, and as with AdIndex, assigning an equal value raises no event.
            set
            {
                if (_isVisible == value)
                    return;

                _isVisible = value;
                OnPropertyChanged();
            }
        }
        
        [JsonIgnore]
        public bool HasSummary => !string.IsNullOrEmpty(Summary);
        
        [JsonIgnore]
        public string FormattedOrg => string.IsNullOrEmpty(FullOrgName)
            ? Organization
            : FullOrgName + " (" + Organization + ")";

        [JsonIgnore]
        public bool HasLevelText => !string.IsNullOrEmpty(Level);

        [JsonIgnore]
        public bool HasDutystationText => !string.IsNullOrEmpty(Dutystation);

        [JsonIgnore]
        public bool HasDeadline => Deadline.HasValue;

        [JsonIgnore]
        public string LocalizedLevel => AppResources.LevelLabel + " : " + Level;

        [JsonIgnore]
        public string LocalizedDutyStation => AppResources.DutystationLabel + " : " + Dutystation;

        [JsonIgnore]
        public string LocalizedPostedDate => PostedDate == null
            ? ""
            : AppResources.PostedDateLabel + " : " +
              PostedDate.Value.ToString("dd MMMM yyyy",
                  new System.Globalization.CultureInfo(AppResources.DateCultureInfo)) + " ";

        [JsonIgnore]
        public string LocalizedDeadline => Deadline == null
            ? ""
            : AppResources.DeadlineLabel + " : " +
              Deadline.Value.ToString("dd MMMM yyyy",
                  new System.Globalization.CultureInfo(AppResources.DateCultureInfo)) + " ";

        /// <summary>
        /// A job is new if posted within 24 hours before UTC now. A missing PostedDate falls back
        /// to DateTime.MinValue, whose age is far beyond 24 hours, so such a job never counts as
        /// new.
        /// </summary>
        [JsonIgnore] public bool IsNewJob => (DateTime.UtcNow - PostedDate.GetValueOrDefault()).TotalHours <= 24;

        [JsonIgnore]
        public string SaveText
        {
            // Like SaveIconText and SaveBackGround, the getter derives from IsSaved. The setter
            // ignores its value and only raises PropertyChanged, so bindings read the getter
            // again.
            get => IsSaved ? AppResources.RemoveSavedJobsLabel : AppResources.SaveLabel;
            set => OnPropertyChanged();
        }

        [JsonIgnore]
        public FontImageSource SaveIconText
        {
            get => new FontImageSource() {Glyph = IsSaved ? "\uDB80\uDDB4" : "\uDB80\uDDDA", FontFamily = "M",};
            set => OnPropertyChanged();
        }

        [JsonIgnore]
        public Color SaveBackGround
        {
            get => IsSaved ? Colors.LightPink : Colors.LightGreen;
            set => OnPropertyChanged();
        }

        /// <summary>
        /// Right-to-left holds only when the culture name is exactly "ar-AE", and both the chevron
        /// glyph and the swipe direction shown follow from it.
        /// </summary>
        private bool IsRTL => AppResources.DateCultureInfo.Equals("ar-AE");
        [JsonIgnore] public string ChevronImageSource => IsRTL ? "\uDB80\uDD41" : "\uDB80\uDD42";
        [JsonIgnore] public bool ShowRightSwipe => !IsRTL;
        [JsonIgnore] public bool ShowLeftSwipe => IsRTL;

        /// <summary>
        /// The getter searches Storage.SavedJobs for an entry with the same Id on every read.
        /// Assigning any value stores nothing: it runs the notify-only setters of the three save
        /// properties and then raises IsSaved's own event, so all four getters are re-read against
        /// Storage.
        /// </summary>
        [JsonIgnore] public bool IsSaved { get => Storage.SavedJobs.Any(d => d.Id == Id); set
        {
            SaveText = value.ToString();
            SaveIconText = null;
            SaveBackGround = Colors.LightGreen;
            OnPropertyChanged();
        } }

        [JsonIgnore]
        public FormattedString FormattedTitle
        {
            get
            {
                // A new FormattedString is built on every read, starting with a span holding the
                // plain title.
                FormattedString formattedString = new FormattedString();
                formattedString.Spans.Add(
                    new Span
                    {
                        Text = Title,
                    });

                // The translation icon is appended only when Storage reports translation as
                // available and this job is marked translated.
                if (Storage.CanTranslate && IsTranslated)
                {
                    Color primaryColor = null;
                    Color primaryDarkColor = null;
                    // The icon's light and dark colours come from the "Primary" and "DarkAccent"
                    // application resources, and a missing key leaves that colour null.
                    if (Application.Current?.Resources.TryGetValue("Primary", out var color) == true)
                    {
                        primaryColor = (Color)color;
                    }

                    if (Application.Current?.Resources.TryGetValue("DarkAccent", out color) == true)
                    {
                        primaryDarkColor = (Color)color;
                    }

                    // Two spaces separate the title from the icon.
                    formattedString.Spans.Add(
                        new Span
                        {
                            Text = "  ",
                        }
                    );
                    var iconSpan = new Span
                    {
                        Text = "\uDB80\uDEBF",
                        FontFamily = "M",
                        FontSize = 18,
                    };
                    iconSpan.SetAppThemeColor(Span.TextColorProperty, primaryColor, primaryDarkColor);
                    formattedString.Spans.Add(
                        iconSpan
                    );
                }

                return formattedString;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class JobListResult
    {
        /// <summary>
        /// CanTranslate and Showads have no name attribute, so under default serializer options
        /// they bind to JSON keys spelled exactly like the property names.
        /// </summary>
        public bool CanTranslate { get; set; }
        public bool Showads { get; set; }
        
        [JsonPropertyName("Content")] 
        public List<Job> Jobs { get; set; }
    }
    
    public class JobResult
    {
        public bool Showads { get; set; }
        
        [JsonPropertyName("Content")]
        public Job Job { get; set; }
    }
}
