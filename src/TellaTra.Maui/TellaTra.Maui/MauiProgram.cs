/*
 * Builds the app with App as its root, has AdmobBannerHandler draw AdmobBanner, and sets up the
 * container that pages and view models are resolved from. The three services are singletons, so
 * every consumer shares one AzureService, one billing manager and one device manager. View models
 * and pages are transient, so each resolve gives a new instance, and a page such as
 * NotificationGroupList receives a new view model through its constructor.
 */
using Microsoft.Extensions.DependencyInjection;
using TellaTra.Maui.Controls;
using TellaTra.Maui.Data;
using TellaTra.Maui.Handlers;
using TellaTra.Maui.Services;
using TellaTra.Maui.ViewModels;
using TellaTra.Maui.Views;

namespace TellaTra.Maui;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureMauiHandlers(handlers => handlers.AddHandler<AdmobBanner, AdmobBannerHandler>());

        builder.Services.AddSingleton<AzureService>();
        // IABManager gets the shared AzureService through its constructor.
        builder.Services.AddSingleton<IAB, IABManager>();
        builder.Services.AddSingleton<IDeviceManager, DeviceManager>();

        builder.Services.AddTransient<JobsViewModel>();
        builder.Services.AddTransient<JobDetailsViewModel>();
        builder.Services.AddTransient<SearchViewModel>();
        builder.Services.AddTransient<FiltersViewModel>();
        builder.Services.AddTransient<MultiSelectViewModel>();
        builder.Services.AddTransient<AutoCompleteViewModel>();
        builder.Services.AddTransient<NotificationGroupListViewModel>();
        builder.Services.AddTransient<NotificationsViewModel>();

        builder.Services.AddTransient<JobsList>();
        builder.Services.AddTransient<SavedJobsList>();
        builder.Services.AddTransient<SearchResults>();
        builder.Services.AddTransient<NewJobsList>();
        builder.Services.AddTransient<AndroidJobDetails>();
        builder.Services.AddTransient<IOSJobDetails>();
        builder.Services.AddTransient<Search>();
        builder.Services.AddTransient<Filter>();
        builder.Services.AddTransient<Filters>();
        builder.Services.AddTransient<MultiSelect>();
        builder.Services.AddTransient<AutoComplete>();
        builder.Services.AddTransient<NotificationGroupList>();
        builder.Services.AddTransient<Notifications>();

        // All registrations must come before Build; the container is fixed after it.
        return builder.Build();
    }
}
