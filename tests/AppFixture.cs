/*
 * Starts the job server on a free loopback port and the app as MauiProgram builds it, once for the
 * whole "App" collection, and gives tests helpers that act on the app the way a user would.
 * InitializeAsync picks the port, starts the server, points Keys.AzureUrl at it, then builds the
 * app and raises Created and Activated on its first window. AppTest resets the queued answers and
 * marks the end of Phone.Log in each test's constructor, so Printed returns only that test's
 * lines. Tap, ShowTab and Raise each call Phone.StartMainThread before acting and await
 * Phone.IdleAsync after.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using TellaTra.Server;

namespace TellaTra.Tests;

/// <summary>The phone with the app started once, as MauiProgram joins it, against the server replacement on a free local port.</summary>
public sealed class AppFixture : IAsyncLifetime
{
    /// <summary>
    /// Kept so DisposeAsync can stop the server when the collection is finished.
    /// </summary>
    WebApplication _server;

    public MauiApp MauiApp { get; private set; }

    public Window Window { get; private set; }

    public string Url { get; private set; }

    public async Task InitializeAsync()
    {
        // Port 0 makes the OS choose a free port; it is read back and the listener is stopped so
        // the server can bind that port next. A chosen port of 51234 gives a Url ending in
        // ":51234/".
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        // The same Url goes to --urls, so the server listens exactly where the app is told to send
        // its requests.
        _server = JobServer.Create(new[] { "--urls", Url });
        await _server.StartAsync();
        Keys.AzureUrl = Url;

        Phone.StartMainThread();
        MauiApp = TellaTra.Maui.MauiProgram.CreateMauiApp();
        // CreateWindow gets null as its activation state, and Created then Activated are raised by
        // hand in the order a platform raises them.
        Window = MauiApp.Services.GetRequiredService<IApplication>().CreateWindow(null);
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        // Setup ends only after this wait, so the first test does not start during the app's
        // start-up work.
        await Phone.IdleAsync();
    }

    /// <summary>
    /// Only the server is disposed; MauiApp and Window are left as they are.
    /// </summary>
    public async Task DisposeAsync() => await _server.DisposeAsync();
}

/// <summary>
/// Binds AppFixture to the "App" name that AppTest uses, so every test class deriving from AppTest
/// shares one fixture and, as one xUnit collection, none of them run in parallel.
/// </summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

[Collection("App")]
public abstract class AppTest
{
    /// <summary>
    /// Reads the app's own resources, so Text returns the strings the app shows for the current UI
    /// culture.
    /// </summary>
    static readonly ResourceManager Resources = new("TellaTra.Maui.AppResources", typeof(TellaTra.Maui.App).Assembly);
    /// <summary>
    /// Count of Phone.Log entries already handed out; Printed returns only what comes after it.
    /// </summary>
    int _mark;

    protected AppTest(AppFixture app)
    {
        App = app;
        // Each test starts with the server URL restored, no answers left from an earlier test, and
        // a mark at the current end of the log.
        Keys.AzureUrl = app.Url;
        Phone.Answers.Clear();
        _mark = Phone.Log.Count;
    }

    protected AppFixture App { get; }

    protected AzureService Azure => App.MauiApp.Services.GetRequiredService<AzureService>();

    protected static string Text(string name) => Resources.GetString(name);

    /// <summary>What the phone printed since the test began (or since the last call).</summary>
    protected List<string> Printed()
    {
        // The skip and the new mark are taken under one lock, so a line added between them is
        // neither lost nor returned twice. With 10 entries and a mark of 7, entries 7 to 9 come
        // back and the mark becomes 10.
        lock (Phone.Log)
        {
            var lines = Phone.Log.Skip(_mark).ToList();
            _mark = Phone.Log.Count;
            return lines;
        }
    }

    protected static async Task<T> ShowTab<T>() where T : Page
    {
        Phone.StartMainThread();
        var page = Shell.Current.ShowTab<T>();
        await Phone.IdleAsync();
        return page;
    }

    protected static Page Current => Shell.Current.CurrentPage;

    /// <summary>
    /// Casts without a check, so asking for the wrong view-model type throws InvalidCastException.
    /// </summary>
    protected static T ViewModel<T>() => (T)Current.BindingContext;

    /// <summary>Does what the user's tap does and waits until the app is done with it.</summary>
    protected static async Task Tap(Action action)
    {
        Phone.StartMainThread();
        action();
        await Phone.IdleAsync();
    }

    /// <summary>Calls a handler the XAML wires (Clicked, Navigating, SelectionChanged), as the rendered page would.</summary>
    protected static Task Raise(object page, string handler, object sender, EventArgs args)
    {
        var type = page.GetType();
        // GetMethod with NonPublic does not find a private method declared on a base class, so the
        // search walks up the base types. A handler found nowhere makes type null, and the next
        // GetMethod call throws NullReferenceException.
        while (type.GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic) == null)
            type = type.BaseType;
        // Invoked inside Tap, so the handler runs after Phone.StartMainThread and the wait covers
        // whatever work it starts.
        return Tap(() => type.GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, new[] { sender, args }));
    }

    /// <summary>
    /// The sender is a new MenuItem whose only content is the translated text of the given resource
    /// key.
    /// </summary>
    protected static Task Menu(string text) =>
        Raise(Shell.Current, "OnMenuItemClicked", new MenuItem { Text = Text(text) }, EventArgs.Empty);

    protected static async Task Until(Func<bool> condition)
    {
        // Checks up to 200 times, 25 ms apart (about five seconds), then checks once more so a
        // condition that is still false fails the test.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }
}
