/*
 * Signs in through the login route with a wrong and then the right password, checks the nav and
 * page head in each state, signs out, and checks that an unknown route shows Not Found inside the
 * app layout.
 */
using Bunit;

namespace GarvaZo.Tests;

public class SignInPageTests : AppTest
{
    [Fact]
    public void Sign_in_fails_on_a_wrong_password_then_signs_in_and_out()
    {
        var cut = RenderAt("login");
        cut.Find("input[type=email]").Input(Email);
        cut.Find("input[type=password]").Input("not-the-password");
        // The wrong password must show an error and no user badge.
        cut.Find("button.btn-gold").Click();
        cut.WaitForAssertion(() => Assert.StartsWith("Sign-in failed.", cut.Find("p.mb-2").TextContent));
        Assert.Empty(cut.FindAll(".pi-app-user"));

        cut.Find("input[type=password]").Input(Password);
        cut.Find("button.btn-gold").Click();
        cut.WaitForAssertion(() => Assert.Equal(Email, cut.Find(".pi-app-user").TextContent));
        // Sent home: the Rankings page, greeting the account.
        cut.WaitForAssertion(() => Assert.Contains($"Signed in as {Email}.", cut.Find(".pi-page-head p").TextContent));

        cut.FindAll(".pi-app-nav a").Single(a => a.TextContent == "Sign out").Click();
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".pi-app-user")));
        // Signed out, the nav lists the public pages and ends with Sign in in place of the account
        // entries.
        Assert.Equal(["Rankings", "Charts", "Fundamentals", "Methodology", "Sign in"], cut.FindAll(".pi-app-nav a").Select(a => a.TextContent));
        cut.WaitForAssertion(() => Assert.Contains("Sign in to save your weights", cut.Find(".pi-page-head p").TextContent));
    }

    [Fact]
    public void An_unknown_route_shows_Not_Found_in_the_layout()
    {
        var cut = RenderAt("no-such-page");
        Assert.Equal("Not Found", cut.Find(".pi-app-main h3").TextContent);
        Assert.StartsWith("GarvaZo", cut.Find(".pi-app-brand").TextContent);
    }
}
