// Stand-in for Microsoft.Maui.Controls' Application, Window, Shell and Routing, and for
// Microsoft.Maui.Hosting's MauiApp / MauiAppBuilder over Microsoft.Extensions.DependencyInjection.
// Shell navigation does MAUI's work: a registered route's page is created through the app's services,
// query values (URL-decoded once) go to the [QueryProperty] properties of the page and of its
// BindingContext, "../" goes back (with values for the page it returns to), and the page shown gets
// OnAppearing. The host shows a tab's page with ShowTab, as the phone does with the Shell's first tab.
using System.Net;
using System.Reflection;
using Maui.StandIns;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.Maui.Controls
{
    public class Application : Element, IApplication
    {
        AppTheme _requestedTheme = AppTheme.Light;

        public Application() => Current = this;

        public static Application Current { get; set; }

        public Page MainPage { get; set; }

        public ResourceDictionary Resources { get; set; } = new();

        public event EventHandler<AppThemeChangedEventArgs> RequestedThemeChanged;

        /// <summary>The phone's theme; the host may change it.</summary>
        public AppTheme RequestedTheme
        {
            get => _requestedTheme;
            // The host can set the theme here, which raises RequestedThemeChanged. In MAUI,
            // RequestedTheme is read-only and follows the system theme.
            set
            {
                _requestedTheme = value;
                RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(value));
            }
        }

        internal void SendStart() => OnStart();

        protected virtual void OnStart()
        {
        }

        protected virtual Window CreateWindow(IActivationState activationState) => new(MainPage);

        Window IApplication.CreateWindow(IActivationState activationState)
        {
            var window = CreateWindow(activationState);
            window.Application = this;
            return window;
        }
    }

    public class Window : Element, IWindow
    {
        public Window(Page page) => Page = page;

        public Page Page { get; }

        internal Application Application { get; set; }

        public event EventHandler Activated;

        void IWindow.Created() => Application?.SendStart();

        void IWindow.Activated() => Activated?.Invoke(this, EventArgs.Empty);
    }

    public static class Routing
    {
        static readonly Dictionary<string, Type> Routes = new();

        internal static IServiceProvider Services { get; set; }

        public static void RegisterRoute(string route, Type type) => Routes[route] = type;

        internal static Page Create(Type type) =>
            (Page)ActivatorUtilities.GetServiceOrCreateInstance(Services, type);

        internal static Page Create(string route) =>
            Routes.TryGetValue(route, out var type) ? Create(type) : throw new ArgumentException($"No route {route}");
    }

    public class Shell : Page
    {
        readonly List<Page> _stack = new();

        public static Shell Current => Application.Current?.MainPage as Shell;

        public bool FlyoutIsPresented { get; set; }

        public Page CurrentPage => _stack.LastOrDefault();

        /// <summary>Shows a tab's page, as the phone does when the user taps the tab.</summary>
        public T ShowTab<T>() where T : Page
        {
            CurrentPage?.SendDisappearing();
            var page = (T)Routing.Create(typeof(T));
            _stack.Clear();
            _stack.Add(page);
            Phone.Print($"Shows {page.Title ?? page.GetType().Name}");
            page.SendAppearing();
            return page;
        }

        public Task GoToAsync(string state)
        {
            var parts = state.Split('?', 2);
            var query = (parts.Length > 1 ? parts[1] : "").Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0], p => WebUtility.UrlDecode(p.Length > 1 ? p[1] : ""));
            Page page;
            if (parts[0].StartsWith("..", StringComparison.Ordinal))
            {
                if (_stack.Count < 2)
                    return Task.CompletedTask;
                var top = CurrentPage;
                _stack.Remove(top);
                top.SendDisappearing();
                page = CurrentPage;
                ApplyQuery(page, query);
            }
            else
            {
                // This stub trims a leading "//" and pushes the page onto the existing stack. MAUI
                // instead treats a "//route" as an absolute route that replaces the navigation
                // stack.
                page = Routing.Create(parts[0].Trim('/'));
                ApplyQuery(page, query);
                CurrentPage?.SendDisappearing();
                _stack.Add(page);
            }

            Phone.Print($"Shows {page.Title ?? page.GetType().Name}");
            page.SendAppearing();
            // The navigation here finishes before the method returns, so callers get a task that
            // is already complete. In MAUI, GoToAsync is asynchronous and its task completes only
            // once navigation has finished.
            return Task.CompletedTask;
        }

        static void ApplyQuery(Page page, Dictionary<string, string> query)
        {
            foreach (var target in new[] { page, page.BindingContext }.Where(t => t != null))
                foreach (var attribute in target.GetType().GetCustomAttributes<QueryPropertyAttribute>(true))
                    if (query.TryGetValue(attribute.QueryId, out var value))
                        target.GetType().GetProperty(attribute.Name)!.SetValue(target, value);
        }
    }
}

namespace Microsoft.Maui.Hosting
{
    using Microsoft.Maui.Controls;

    public sealed class MauiApp
    {
        internal MauiApp(IServiceProvider services) => Services = services;

        public IServiceProvider Services { get; }

        public static MauiAppBuilder CreateBuilder() => new();
    }

    public sealed class MauiAppBuilder
    {
        readonly MauiHandlersCollection _handlers = new();

        public IServiceCollection Services { get; } = new ServiceCollection();

        public MauiAppBuilder UseMauiApp<TApp>() where TApp : Application
        {
            Services.AddSingleton<TApp>();
            Services.AddSingleton<IApplication>(s => s.GetRequiredService<TApp>());
            return this;
        }

        public MauiAppBuilder ConfigureMauiHandlers(Action<IMauiHandlersCollection> configure)
        {
            configure(_handlers);
            return this;
        }

        public MauiApp Build()
        {
            Services.AddSingleton<IMauiHandlersFactory>(_handlers);
            var services = Services.BuildServiceProvider();
            _handlers.Services = Routing.Services = services;
            return new MauiApp(services);
        }
    }
}
