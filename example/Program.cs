// Plays the phone's part: starts the app against the job API at the address given, shows the Shell's
// first tab (Job List) and prints what it shows.
using Maui.StandIns;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using TellaTra.Maui;
using TellaTra.Maui.Data;
using TellaTra.Maui.ViewModels;
using TellaTra.Maui.Views;

Keys.AzureUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
Phone.StartMainThread();

var mauiApp = MauiProgram.CreateMauiApp();
var window = mauiApp.Services.GetRequiredService<IApplication>().CreateWindow(null);
((IWindow)window).Created();
((IWindow)window).Activated();
await Phone.IdleAsync();

var page = Shell.Current.ShowTab<JobsList>();
await Phone.IdleAsync();

Console.WriteLine($"== {page.Title} ==");
foreach (var job in ((JobsViewModel)page.BindingContext).Items)
    Console.WriteLine(job.IsAd ? "   [ad]" : $"{job.Organization,-8} {job.Title} | {job.Dutystation} | {job.LocalizedDeadline}");
