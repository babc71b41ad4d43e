using System.Net.Http.Headers;

namespace GarvaZo.App.Services;

/// <summary>
/// Sits in the shared HttpClient's pipeline and adds <c>Authorization: Bearer &lt;token&gt;</c> to
/// each request while the user is signed in; signed out, requests go without it.
/// </summary>
public sealed class AuthMessageHandler(AuthService auth) : DelegatingHandler
{
    private readonly AuthService _auth = auth;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Read per request, so a sign-in or sign-out applies to the next call.
        if (_auth.AccessToken is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return base.SendAsync(request, cancellationToken);
    }
}
