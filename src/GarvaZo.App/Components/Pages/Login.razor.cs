/*
 * Sign-in form that keeps email and password in fields through two-way bindings, calls
 * AuthService.LoginAsync and, on success, navigates to the home route. Enter in the password box
 * and the button both go through DoLogin, which uses _busy to ignore overlapping submissions and
 * to switch the button text while the call runs. A failed sign-in keeps the user on the page with
 * an error line above the button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarvaZo.App.Services;

namespace GarvaZo.App.Components.Pages;

[Route("/login")]
public class Login : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    private string _email = "";
    private string _password = "";
    /// <summary>
    /// Null hides the error paragraph; DoLogin clears it at the start of each attempt, so an old
    /// message is not shown while the new attempt runs.
    /// </summary>
    private string? _error;
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"pi-page-head\"><div class=\"pi-eyebrow\">Account</div>\r\n    <h1 class=\"pi-h1\">Sign in</h1>\r\n    <p class=\"pi-subtle mb-0\">\r\n        Sign in with your GarvaZo™ account to save your factor weights and keep them\r\n        in sync with the website.\r\n    </p></div>\r\n\r\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "pi-card");
        builder.AddAttribute(3, "style", "max-width:26rem;");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mb-3");
        builder.AddMarkupContent(6, "<label class=\"form-label\" style=\"font-size:.8rem;\">Email</label>\r\n        ");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "form-control");
        builder.AddAttribute(9, "type", "email");
        builder.AddAttribute(10, "autocomplete", "username");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(_email));
        // CreateBinder together with SetUpdatesAttributeName forms a two-way bind: each input
        // event writes the box text into _email, and the value attribute writes it back on render.
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, value => _email = value, _email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(13, "\r\n    ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "mb-3");
        builder.AddMarkupContent(16, "<label class=\"form-label\" style=\"font-size:.8rem;\">Password</label>\r\n        ");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "class", "form-control");
        builder.AddAttribute(19, "type", "password");
        builder.AddAttribute(20, "autocomplete", "current-password");
        // Only the password box handles Enter, so pressing Enter in the email box does not submit.
        builder.AddAttribute(21, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(22, "value", BindConverter.FormatValue(_password));
        builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "mb-2");
            builder.AddAttribute(26, "style", "color:#c0392b;font-size:.85rem;");
            builder.AddContent(27, _error);
            builder.CloseElement();
        }

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "btn btn-gold");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoLogin));
        builder.AddAttribute(31, "disabled", _busy);
        builder.AddContent(32, _busy ? "Signing in…" : "Sign in");
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            await DoLogin();
    }

    private async Task DoLogin()
    {
        // Stops a second submission from Enter or a click arriving while the first call is still
        // awaited; the disabled button alone would not block the key handler.
        if (_busy) return;
        _busy = true;
        _error = null;
        // Only the email is trimmed; the password is passed exactly as typed, spaces included.
        var ok = await Auth.LoginAsync(_email.Trim(), _password);
        _busy = false;
        // Success leaves the page; failure sets one generic message that does not say which field
        // was wrong.
        if (ok)
            Nav.NavigateTo("/");
        else
            _error = "Sign-in failed. Check your email and password (and that the account is confirmed).";
    }
}
