/*
 * Configures the MAUI host by registering the app and its font, adding the Blazor web view, and
 * wiring the services the Razor components inject. One auth service and one HTTP client are
 * singletons. The client sends each request through an auth handler built around that same auth
 * service. The API clients are scoped: some are registered under the shared web-service interfaces
 * that the UI library expects, and others are registered as concrete types for app-only pages.
 */
namespace GarvaZo.App
{
    public static class MauiProgram
    {
        /// <summary>
        /// Used for AuthService and as the shared HttpClient's BaseAddress, so relative API paths
        /// resolve against this host. The environment variable GARVAZO_API_BASE_URL, when set,
        /// replaces the default.
        /// </summary>
        public static string ApiBaseUrl =>
            Environment.GetEnvironmentVariable("GARVAZO_API_BASE_URL") ?? "https://www.stockapp.example";

        public static global::Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
        {
            var builder = global::Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                });

            builder.Services.AddMauiBlazorWebView();

            // Created eagerly with the base URL. The handler below resolves this same instance, so
            // the layout and outgoing requests read one shared sign-in state.
            builder.Services.AddSingleton(new global::GarvaZo.App.Services.AuthService(ApiBaseUrl));
            builder.Services.AddSingleton(sp =>
            {
                // Requests pass through the auth handler first, then reach the HttpClientHandler
                // that performs the network send.
                var handler = new global::GarvaZo.App.Services.AuthMessageHandler(
                    sp.GetRequiredService<global::GarvaZo.App.Services.AuthService>())
                { InnerHandler = new global::System.Net.Http.HttpClientHandler() };
                // Only an unset variable falls back to the default. A set but empty value is used
                // as is, and new Uri throws because it is not an absolute URI.
                return new global::System.Net.Http.HttpClient(handler) { BaseAddress = new Uri(ApiBaseUrl) };
            });

            // The app-side clients implement GarvaZo.Web.Services interfaces, so the shared UI
            // components can inject them unchanged.
            builder.Services.AddScoped<global::GarvaZo.Web.Services.IRankingService, global::GarvaZo.App.Services.RankingsApiClient>();
            builder.Services.AddScoped<global::GarvaZo.Web.Services.IPriceHistoryService, global::GarvaZo.App.Services.PriceHistoryApiClient>();
            builder.Services.AddScoped<global::GarvaZo.Web.Services.IChartCommentaryClient, global::GarvaZo.App.Services.ChartCommentaryApiClient>();
            builder.Services.AddScoped<global::GarvaZo.Web.Services.ISymbolSearchClient, global::GarvaZo.App.Services.SymbolSearchApiClient>();
            builder.Services.AddScoped<global::GarvaZo.Web.Services.IFundamentalsClient, global::GarvaZo.App.Services.FundamentalsApiClient>();
            builder.Services.AddScoped<global::GarvaZo.Web.Services.IChartHoldingsClient, global::GarvaZo.App.Services.ChartHoldingsApiClient>();
            builder.Services.AddScoped<global::GarvaZo.Web.Services.IChartWatchlistsClient, global::GarvaZo.App.Services.ChartWatchlistsApiClient>();
            builder.Services.AddScoped<global::GarvaZo.Web.Services.IIndicatorSetClient, global::GarvaZo.App.Services.IndicatorSetApiClient>();
            // The state type comes from GarvaZo.Web.Services itself. Only the API clients above
            // are app-specific.
            builder.Services.AddScoped<global::GarvaZo.Web.Services.IIndicatorSetState, global::GarvaZo.Web.Services.ActiveIndicatorSetState>();

            // Registered only by concrete type, so they can be used only by pages that request
            // these classes directly.
            builder.Services.AddScoped<global::GarvaZo.App.Services.RankingPrefsApiClient>();
            builder.Services.AddScoped<global::GarvaZo.App.Services.DashboardApiClient>();
            builder.Services.AddScoped<global::GarvaZo.App.Services.DashboardAiApiClient>();
            builder.Services.AddScoped<global::GarvaZo.App.Services.PortfoliosApiClient>();
            builder.Services.AddScoped<global::GarvaZo.App.Services.JournalApiClient>();
            builder.Services.AddScoped<global::GarvaZo.App.Services.WatchlistsApiClient>();

            return builder.Build();
        }
    }
}
