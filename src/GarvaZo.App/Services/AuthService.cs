using System.Net.Http.Json;

namespace GarvaZo.App.Services;

/// <summary>
/// The app's sign-in state, one instance for the app's lifetime. Signs in with POST /login and
/// holds the bearer token in memory only, so a restart signs the user out.
/// </summary>
public sealed class AuthService(string baseUrl)
{
    /// <summary>
    /// Its own client: the shared HttpClient's AuthMessageHandler needs this service, so that
    /// client can't be used here.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(baseUrl) };

    /// <summary>The bearer token AuthMessageHandler sends; null when signed out.</summary>
    internal string? AccessToken { get; private set; }

    public bool IsAuthenticated => AccessToken is not null;

    /// <summary>The signed-in email; null when signed out.</summary>
    public string? Email { get; private set; }

    /// <summary>Fires on sign-in and sign-out. It may fire off the renderer's context.</summary>
    public event Action? StateChanged;

    /// <summary>Sign in. False for a wrong password, an unconfirmed account or any failure; never throws.</summary>
    public async Task<bool> LoginAsync(string email, string password)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("/login", new { email, password });
            var token = resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<TokenResponse>() : null;
            if (string.IsNullOrEmpty(token?.AccessToken)) return false;
            AccessToken = token.AccessToken;
            Email = email;
        }
        catch { return false; }
        StateChanged?.Invoke();
        return true;
    }

    /// <summary>Forget the token and the email.</summary>
    public void Logout()
    {
        AccessToken = null;
        Email = null;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// The part of the /login answer the app uses ({tokenType:"Bearer", accessToken, expiresIn,
    /// refreshToken}).
    /// </summary>
    private sealed class TokenResponse
    {
        public string? AccessToken { get; set; }
    }
}
