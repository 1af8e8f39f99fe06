/*
 * Drives the example site over HTTP the way a member would, using a fresh ExampleSite for each
 * test. Creating the client builds the test server, and the one client keeps the sign-in cookie
 * between requests. Start then points the shared service locator at the site's services and runs
 * the schema check, and InitializeAsync registers the single member every test signs in as.
 * Redirects are not followed, so each test reads the Location header chosen by the controller.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Elvavex.Membership.Tests;

public class MemberControllerTests : IAsyncLifetime
{
    readonly ExampleSite site = new();
    HttpClient client;

    public async Task InitializeAsync()
    {
        // With AllowAutoRedirect off, every 302 comes back to the test, which then asserts on its
        // Location instead of on the page it points to.
        client = site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        site.Start();
        await site.RegisterAsync("jan@example.com");
    }

    public Task DisposeAsync()
    {
        site.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Posts the login form for the registered member. The optional Referer sets where a failed
    /// login is sent back to, which RedirectsStayOnThisSite checks.
    /// </summary>
    Task<HttpResponseMessage> postLogin(string password, string redirect, string referer = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/member/postlogin")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "jan@example.com", ["password"] = password, ["redirect"] = redirect }),
        };
        if (referer != null) request.Headers.Referrer = new Uri(referer);
        return client.SendAsync(request);
    }

    [Fact]
    public async Task MemberSignsInThroughTheFormAndOutThroughLogout()
    {
        var login = await postLogin("Abc123", "/membership/login");
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.Equal("/membership/login", login.Headers.Location!.OriginalString);
        var info = await client.GetStringAsync("/member/info");
        // The info page reports the name upper-cased rather than as typed.
        Assert.Contains("HttpContext user: JAN@EXAMPLE.COM", info);
        Assert.Contains("Auth.IsLogged: True", info);
        Assert.Contains("Auth.Username: JAN@EXAMPLE.COM", info);

        var logout = await client.PostAsync("/member/logout", new FormUrlEncodedContent(new Dictionary<string, string> { ["redirect"] = "/bye" }));
        Assert.Equal("/bye", logout.Headers.Location!.OriginalString);
        Assert.Contains("Auth.IsLogged: False", await client.GetStringAsync("/member/info"));
    }

    [Fact]
    public async Task RedirectsStayOnThisSite()
    {
        // A failed login returns to a same-host Referer and appends loginError=1 to the query it
        // already has, so a=1 becomes a=1&loginError=1. With a foreign Referer it falls back to
        // the posted redirect "/".
        Assert.Equal("http://localhost/membership/login-static?a=1&loginError=1",
            (await postLogin("wrong", "/", "http://localhost/membership/login-static?a=1")).Headers.Location!.OriginalString);
        Assert.Equal("/?loginError=1", (await postLogin("wrong", "/", "http://evil.example/login")).Headers.Location!.OriginalString);
        // On success, an absolute URL to another host and a protocol-relative //host URL both
        // become "/". A localhost URL in different letter case is kept exactly as given.
        Assert.Equal("/", (await postLogin("Abc123", "http://evil.example/")).Headers.Location!.OriginalString);
        Assert.Equal("/", (await postLogin("Abc123", "//evil.example/")).Headers.Location!.OriginalString);
        Assert.Equal("http://LOCALHOST/x", (await postLogin("Abc123", "http://LOCALHOST/x")).Headers.Location!.OriginalString);
    }
}
