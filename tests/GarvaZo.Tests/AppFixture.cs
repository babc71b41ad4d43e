using System.Net;
using System.Net.Sockets;
using Bunit;
using GarvaZo.App.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using IElement = AngleSharp.Dom.IElement;

namespace GarvaZo.Tests;

/// <summary>
/// One API stand-in (stubs/GarvaZo.Api) per test run, started in-process on a free 127.0.0.1 port,
/// and the platform's Essentials stand-ins plugged in, as the host does. GARVAZO_API_BASE_URL is set
/// before MauiProgram is first touched.
/// </summary>
public sealed class ApiFixture
{
    public ApiFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        Environment.SetEnvironmentVariable("GARVAZO_API_BASE_URL", url);
        GarvaZo.App.Host.EssentialsStandIns.Install();
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10); // a cold API on a busy machine

        string[] args = ["--urls", url, "--Logging:LogLevel:Default=Warning"];
        new Thread(() => typeof(Program).Assembly.EntryPoint!.Invoke(null, [args])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try { if (http.GetAsync(url + "/api/rankings").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) when (i < 300) { }
            Thread.Sleep(100);
        }
    }
}

[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<ApiFixture>;

/// <summary>
/// The app as the program joins it, one per test: MauiProgram.CreateMauiApp()'s services, in a scope
/// as the BlazorWebView gives a page, handed to bUnit (JSInterop loose for PriceChart's module).
/// Tests share the seeded account, so each creates its own uniquely named data.
/// </summary>
[Collection("App")]
public abstract class AppTest : IAsyncLifetime
{
    protected const string Email = "demo@garvazo.example", Password = "GarvaZo-demo-1";
    protected readonly BunitContext Ctx = new();
    private readonly MauiApp _app = GarvaZo.App.MauiProgram.CreateMauiApp();
    private readonly IServiceScope _scope;

    protected AppTest()
    {
        _scope = _app.Services.CreateScope();
        Ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // bUnit registers a placeholder HttpClient; the pages get the app's.
        Ctx.Services.AddSingleton(_app.Services.GetRequiredService<HttpClient>());
        Ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
    }

    protected T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    protected static string Unique(string name) => $"{name} {Guid.NewGuid():N}"[..(name.Length + 9)];

    protected static Task Set(IElement input, object value) => input.ChangeAsync(new ChangeEventArgs { Value = value });

    /// <summary>Clicks the first of <paramref name="buttons"/> whose text is <paramref name="text"/>.</summary>
    protected static Task Click(IEnumerable<IElement> buttons, string text) =>
        buttons.First(b => b.TextContent.Trim() == text).ClickAsync(new());

    protected async Task SignInAsync() => Assert.True(await Get<AuthService>().LoginAsync(Email, Password));

    /// <summary>Renders the app's Routes at <paramref name="url"/>, layout and all.</summary>
    protected IRenderedComponent<GarvaZo.App.Components.Routes> RenderAt(string url)
    {
        Ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        return Ctx.Render<GarvaZo.App.Components.Routes>();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await Ctx.DisposeAsync();
        _scope.Dispose();
        await _app.DisposeAsync();
    }
}
