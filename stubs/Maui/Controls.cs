// Stand-in for Microsoft.Maui.Controls' elements: bindable objects, pages and views, commands,
// image / web-view sources, formatted text, templates and event args. Nothing is rendered: pages keep
// their state, and alerts and action sheets are printed and answered by the host (Phone.Answers).
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Maui.StandIns;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    public sealed class BindableProperty
    {
        internal BindableProperty(string name) => PropertyName = name;

        public string PropertyName { get; }
    }

    public class BindableObject : INotifyPropertyChanged
    {
        readonly Dictionary<BindableProperty, object> _values = new();
        object _bindingContext;

        public event PropertyChangedEventHandler PropertyChanged;

        public object BindingContext
        {
            get => _bindingContext;
            // Stores the context and raises PropertyChanged; unlike MAUI, it doesn't pass the
            // context down to child elements.
            set
            {
                _bindingContext = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only stores the value: unlike MAUI, it raises no PropertyChanged and updates nothing
        /// bound to the property.
        /// </summary>
        public void SetValue(BindableProperty property, object value) => _values[property] = value;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class BindableObjectExtensions
    {
        /// <summary>
        /// Picks the color once from the current theme, whereas MAUI's version keeps following
        /// later theme changes.
        /// </summary>
        public static void SetAppThemeColor(this BindableObject self, BindableProperty targetProperty, Color light, Color dark) =>
            self.SetValue(targetProperty, Application.Current?.RequestedTheme == ApplicationModel.AppTheme.Dark ? dark : light);
    }

    public class Element : BindableObject
    {
    }

    public class VisualElement : Element, IView
    {
        public bool IsVisible { get; set; } = true;

        public double HeightRequest { get; set; } = -1;

        public Color BackgroundColor { get; set; }

        /// <summary>
        /// Focuses nothing and only reports whether the element is visible; MAUI asks the platform
        /// to focus the element.
        /// </summary>
        public bool Focus() => IsVisible;
    }

    public class View : VisualElement
    {
    }

    public class Layout : View
    {
        public IList<IView> Children { get; } = new List<IView>();
    }

    public class Grid : Layout
    {
    }

    public enum SelectionMode
    {
        None,
        Single,
        Multiple
    }

    public class CollectionView : View
    {
        public object SelectedItem { get; set; }

        public SelectionMode SelectionMode { get; set; }
    }

    public class Entry : View
    {
    }

    public class WebView : View
    {
    }

    public class SwipeView : View
    {
    }

    public class MenuItem : Element
    {
        public string Text { get; set; }
    }

    public class Page : VisualElement
    {
        public string Title { get; set; }

        internal void SendAppearing() => OnAppearing();

        internal void SendDisappearing() => OnDisappearing();

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            Phone.Print($"Alert [{title}] {message} ({cancel})");
            return Phone.AnswerAsync(cancel);
        }

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            Phone.Print($"Alert [{title}] {message} ({accept} / {cancel})");
            // Returns true only when the host's answer equals the accept text.
            return await Phone.AnswerAsync(cancel) == accept;
        }

        /// <summary>
        /// The destruction button is neither printed nor offered, unlike MAUI's sheet, which shows
        /// it.
        /// </summary>
        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            Phone.Print($"Action sheet [{title}] {string.Join(" / ", buttons)} ({cancel})");
            return Phone.AnswerAsync(cancel);
        }
    }

    public class ContentPage : Page
    {
    }

    public class ContentView : View
    {
    }

    public class Command : ICommand
    {
        readonly Action<object> _execute;
        readonly Func<object, bool> _canExecute;

        public Command(Action execute, Func<bool> canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }

        protected Command(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);

        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class Command<T> : Command
    {
        /// <summary>
        /// Casts the parameter straight to T, so a parameter of another type throws; MAUI's
        /// Command&lt;T&gt; checks the type first and skips the call.
        /// </summary>
        public Command(Action<T> execute, Func<T, bool> canExecute = null)
            : base(o => execute((T)o), canExecute == null ? null : o => canExecute((T)o))
        {
        }
    }

    public class ImageSource : Element
    {
    }

    public class FontImageSource : ImageSource
    {
        public static readonly BindableProperty ColorProperty = new(nameof(Color));

        public string Glyph { get; set; }

        public string FontFamily { get; set; }
    }

    public class WebViewSource : BindableObject
    {
    }

    public class HtmlWebViewSource : WebViewSource
    {
        public string Html { get; set; }

        public string BaseUrl { get; set; }
    }

    public class UrlWebViewSource : WebViewSource
    {
        public string Url { get; set; }
    }

    public class Span : Element
    {
        public static readonly BindableProperty TextColorProperty = new("TextColor");

        public string Text { get; set; }

        public string FontFamily { get; set; }

        public double FontSize { get; set; }
    }

    public class FormattedString : Element
    {
        public IList<Span> Spans { get; } = new List<Span>();
    }

    [Flags]
    public enum FontAttributes
    {
        None = 0,
        Bold = 1,
        Italic = 2
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
    }

    public class DataTemplate : Element
    {
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container) => OnSelectTemplate(item, container);

        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class QueryPropertyAttribute : Attribute
    {
        public QueryPropertyAttribute(string name, string queryId) => (Name, QueryId) = (name, queryId);

        public string Name { get; }

        public string QueryId { get; }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection) =>
            (PreviousSelection, CurrentSelection) = (previousSelection, currentSelection);

        public IReadOnlyList<object> PreviousSelection { get; }

        public IReadOnlyList<object> CurrentSelection { get; }
    }

    public class WebNavigatingEventArgs : EventArgs
    {
        public WebNavigatingEventArgs(string url) => Url = url;

        public string Url { get; }

        public bool Cancel { get; set; }
    }

    public class WebNavigatedEventArgs : EventArgs
    {
        public WebNavigatedEventArgs(string url) => Url = url;

        public string Url { get; }
    }

    public class SwipeStartedEventArgs : EventArgs
    {
    }

    public class SwipeEndedEventArgs : EventArgs
    {
    }

    public class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(ApplicationModel.AppTheme appTheme) => RequestedTheme = appTheme;

        public ApplicationModel.AppTheme RequestedTheme { get; }
    }
}

namespace Microsoft.Maui.Controls.Xaml
{
    /// <summary>The namespace of MAUI's XAML loader; here the build step in Xaml.targets does its part.</summary>
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }
}
