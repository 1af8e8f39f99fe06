/*
 * Renders the public membership components with bUnit and checks their validation messages, sent
 * mails, JS calls and navigation, then checks the stored members through this.Membership(). The
 * components covered are registration, login, forgotten password, password change and e-mail
 * confirmation. Tests that involve mail first configure a mail UUID and save a template containing
 * {Token:url}, then read the token back from the sent mails. Tests whose component shows a dialog
 * on success render ModalHost and click its OK before checking the address navigated to. A sign-in
 * is faked by putting a claims principal on the HttpContext accessor.
 */
using System.Security.Claims;
using Bunit;
using Elvavex.Membership.Components;
using Elvavex.Membership.Models;
using Elvavex.Web;
using Elvavex.Web.Services.State;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Membership.Tests;

public class FrontComponentTests : ComponentTest
{
    /// <summary>
    /// A ClaimsIdentity given an authentication type counts as authenticated; the second claim
    /// carries the membership claim type with the value "default". Callers pass the name in upper
    /// case and still expect the stored lower-case user name, so the lookup ignores case.
    /// </summary>
    void signIn(string name) => Services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
    {
        User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, name), new Claim(DefaultStateManager.MembershipClaimType, "default")], "test")),
    };

    /// <summary>
    /// UserManager is taken from a scope of its own, which is disposed once the token has been
    /// generated.
    /// </summary>
    async Task<string> resetToken(MembershipUser user)
    {
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>().GeneratePasswordResetTokenAsync(user);
    }

    [Fact]
    public async Task RegistrationChecksItsInputThenRegistersMailsAndRedirects()
    {
        // petr is registered before the registration mail is configured, and exactly one mail is
        // expected at the end: jan's.
        await this.RegisterAsync("petr@example.com");
        this.Configure(cfg => cfg.RegistrationEmailUUID = "reg");
        this.SaveMail("reg", "Token={Token:url}");
        var modal = Render<ModalHost>();
        var form = Render<MembershipUserRegistration>(p => p.Add(c => c.SuccessRedirectUrl, "/welcome"));
        // Returns the texts of the validation summary items, in order.
        string[] errors() => form.FindAll(".validation-errors li").Select(li => li.TextContent).ToArray();
        // Sets the three fields through change events, then submits the form.
        async Task fill(string email, string password, string again)
        {
            await form.Find("#Email").ChangeAsync(new() { Value = email });
            await form.Find("#Password").ChangeAsync(new() { Value = password });
            await form.Find("#PasswordConfirm").ChangeAsync(new() { Value = again });
            await form.Find("form").SubmitAsync();
        }

        // An empty submit reports the e-mail first, then a required message for each of the two
        // password fields.
        await form.Find("form").SubmitAsync();
        Assert.Equal(["E-mail musí být zadán", "Heslo musí být zadáno", "Heslo musí být zadáno"], errors());
        await fill("spatny", "abc", "abd");
        // The two English lines are ASP.NET Core Identity's default password error texts.
        Assert.Equal(["Neplatná mailová adresa", "Passwords must be at least 6 characters.", "Passwords must have at least one uppercase ('A'-'Z').", "Zadaná hesla se neshodují"], errors());
        await fill("petr@example.com", "Abc123", "Abc123");
        Assert.Equal(["E-mail již je registrován"], errors());

        // The form keeps its state in sessionStorage. After the rejected petr attempt, the last
        // setItem call holds that state, and returning it from getItem makes a fresh form show the
        // same e-mail.
        var saved = (string)JSInterop.Invocations["sessionStorage.setItem"].Last().Arguments[1];
        JSInterop.Setup<string>("sessionStorage.getItem", _ => true).SetResult(saved);
        Assert.Equal("petr@example.com", Render<MembershipUserRegistration>().Find("#Email").GetAttribute("value"));

        // A new, valid address registers jan, who can then sign in, and sends a single mail
        // carrying a token.
        await fill("jan@example.com", "Abc123", "Abc123");
        Assert.True(await this.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));
        Assert.Contains("Token=", Assert.Single(this.Mails()));
        // The redirect to SuccessRedirectUrl is checked only after OK is clicked on the success
        // dialog.
        await modal.Find(".modal-btn-ok").ClickAsync(new());
        Assert.Equal("http://localhost/welcome", Navigation.Uri);
    }

    [Fact]
    public async Task LoginChecksThePasswordThenPostsTheFormToTheController()
    {
        await this.RegisterAsync("jan@example.com");
        var login = Render<MembershipLogin>(p => p.Add(c => c.SuccessRedirectUrl, "/home"));
        // The form posts to the controller itself. The component checks the password first and
        // only then asks JS to submit the form.
        Assert.Equal("/member/postlogin", login.Find("form#loginForm").GetAttribute("action"));
        Assert.Equal("/home", login.Find("input[name=redirect]").GetAttribute("value"));
        Assert.Equal("/membership/forgotpassword", login.Find("a.log-lost").GetAttribute("href"));

        await login.Find("input[name=username]").InputAsync(new() { Value = "jan@example.com" });
        await login.Find("input[name=password]").InputAsync(new() { Value = "Abc124" });
        // A wrong password shows an error, and the form is not submitted.
        await login.Find(".log-btn").ClickAsync(new());
        Assert.Equal("Nebylo možné Vás přihlásit.", login.Find(".error-info").TextContent);
        JSInterop.VerifyNotInvoke("webTools.submitForm");

        await login.Find("input[name=password]").InputAsync(new() { Value = "Abc123" });
        await login.Find(".log-btn").ClickAsync(new());
        // With the right password, webTools.submitForm is called with the form's id.
        Assert.Equal("loginForm", JSInterop.VerifyInvoke("webTools.submitForm").Arguments[0]);
    }

    [Fact]
    public async Task LoginShowsTheSignedInMemberAndHisLogout()
    {
        await this.RegisterAsync("jan@example.com");
        // The name differs from the stored one only in case, yet the stored form of the name is
        // displayed.
        signIn("JAN@EXAMPLE.COM");

        var login = Render<MembershipLogin>(p => p.Add(c => c.LogoutRedirectUrl, "/bye"));

        Assert.StartsWith("Jste přihlášen jako:", login.Find(".label-input").TextContent);
        Assert.Equal("jan@example.com", login.Find(".label-input strong").TextContent);
        // A signed-in member gets a logout form that posts to the controller, with
        // LogoutRedirectUrl as its redirect.
        Assert.Equal("/member/logout", login.Find("form#logoutForm").GetAttribute("action"));
        Assert.Equal("/bye", login.Find("input[name=redirect]").GetAttribute("value"));
    }

    [Fact]
    public async Task ForgotPasswordReportsBadAddressesThenMailsTheResetLink()
    {
        var jan = await this.RegisterAsync("jan@example.com");
        this.Configure(cfg => cfg.ResetPasswordEmailUUID = "reset");
        this.SaveMail("reset", "<a href=\"/membership/changepassword?UserName={UserName:url}&Token={Token:url}\">x</a>");
        var modal = Render<ModalHost>();
        var form = Render<MembershipForgotPassword>(p => p.Add(c => c.SuccessRedirectUrl, "/sent"));
        // Types the address, clicks send and returns the only error text, or null when none is
        // shown. SingleOrDefault throws if more than one error is shown.
        async Task<string> send(string email)
        {
            await form.Find("input[name=email]").InputAsync(new() { Value = email });
            await form.Find("button.btn-primary").ClickAsync(new());
            return form.FindAll(".error-info").SingleOrDefault()?.TextContent;
        }

        // An empty address, a malformed one and an unknown one each give their own error; a
        // registered address gives none.
        Assert.Equal("E-mail musí být zadán", await send(""));
        Assert.Equal("E-mail není platný", await send("spatny"));
        Assert.Equal("Zadaný e-mail není v systému registrován", await send("nikdo@example.com"));
        Assert.Null(await send("jan@example.com"));

        // The token in the mailed reset link must be a valid password-reset token for jan.
        var token = MembershipHostExtensions.TokenIn(Assert.Single(this.Mails()));
        Assert.True(await this.Membership().VerifyTokenAsync(jan, token, Elvavex.Membership.Services.MembershipTokenType.PasswordResetToken));
        await modal.Find(".modal-btn-ok").ClickAsync(new());
        Assert.Equal("http://localhost/sent", Navigation.Uri);

        // A SuccessRedirectUrl on another host is not followed: after OK the browser lands on the
        // site root.
        form = Render<MembershipForgotPassword>(p => p.Add(c => c.SuccessRedirectUrl, "http://evil.example/"));
        await send("jan@example.com");
        await modal.Find(".modal-btn-ok").ClickAsync(new());
        Assert.Equal("http://localhost/", Navigation.Uri);

        // The eshop site is pointed at the members repository, and eva is saved straight into it.
        // jan was registered outside members before this change, so on that site the form finds
        // eva but not jan.
        var eshop = this.Membership().GetConfig("eshop");
        eshop.RepositoryName = "members";
        eshop.Save();
        this.Start("members");
        var eva = new MemberRegistrationModel { Email = "eva@example.com" }.GetUser();
        eva.Repository = "members";
        eva.Save();
        form = Render<MembershipForgotPassword>(p => p.Add(c => c.SiteName, "eshop"));
        Assert.Equal("Zadaný e-mail není v systému registrován", await send("jan@example.com"));
        Assert.Null(await send("eva@example.com"));
    }

    [Fact]
    public async Task ChangePasswordByMailedTokenConfirmsTheMemberAndOnlyTheNewPasswordSignsIn()
    {
        // ConfirmEmail is turned on before registering, so jan starts unconfirmed; changing the
        // password with the mailed token is expected to confirm him.
        this.Configure(cfg => cfg.ConfirmEmail = true);
        var jan = await this.RegisterAsync("jan@example.com");
        var token = await resetToken(jan);
        var modal = Render<ModalHost>();
        var form = Render<MembershipChangePassword>(p => p.Add(c => c.UserName, "jan@example.com").Add(c => c.Token, token)
            .Add(c => c.MailConfirm, true).Add(c => c.SuccessRedirectUrl, "/done"));
        // Fills as many password fields as values are given, in order, then clicks change and
        // returns the only error text or null.
        async Task<string> change(params string[] passwords)
        {
            var fields = form.FindAll("input[type=password]");
            for (var i = 0; i < passwords.Length; i++) await fields[i].InputAsync(new() { Value = passwords[i] });
            await form.Find("button.btn-primary").ClickAsync(new());
            return form.FindAll(".error-info").SingleOrDefault()?.TextContent;
        }

        // With a user name and a token, the form asks only for the new password twice.
        Assert.Equal(2, form.FindAll("input[type=password]").Count);
        Assert.Equal("Heslo nesmí být prázdné", await change("", ""));
        Assert.Equal("Zadaná hesla se neshodují.", await change("Novy123", "Jiny123"));
        Assert.Null(await change("Novy123", "Novy123"));

        // The change has marked the e-mail confirmed, the new password signs in and the old one no
        // longer does.
        Assert.True(this.Membership().GetUser("jan@example.com").EmailConfirmed);
        Assert.True(await this.Membership().CheckLoginAsync("jan@example.com", "Novy123", "base"));
        Assert.False(await this.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));
        await modal.Find(".modal-btn-ok").ClickAsync(new());
        Assert.Equal("http://localhost/done", Navigation.Uri);

        // With a token that fails, the form shows three password fields, as the signed-in form
        // does.
        var forged = Render<MembershipChangePassword>(p => p.Add(c => c.UserName, "jan@example.com").Add(c => c.Token, "forged"));
        Assert.Equal(3, forged.FindAll("input[type=password]").Count);
        // For an unknown user name, clicking with empty fields gives the general failure, not the
        // empty-password message.
        var unknown = Render<MembershipChangePassword>(p => p.Add(c => c.UserName, "nikdo@example.com").Add(c => c.Token, token));
        await unknown.Find("button.btn-primary").ClickAsync(new());
        Assert.Equal("Nebylo možné změnit heslo.", unknown.Find(".error-info").TextContent);
    }

    [Fact]
    public async Task SignedInMemberChangesHisPasswordWithTheOldOne()
    {
        await this.RegisterAsync("jan@example.com");
        // With no sign-in and no token, the form shows the failure message at once.
        Assert.Equal("Nebylo možné změnit heslo.", Render<MembershipChangePassword>().Find(".error-info").TextContent);
        signIn("JAN@EXAMPLE.COM");
        var form = Render<MembershipChangePassword>();
        // The three fields are the old password, the new password and the new password again.
        var fields = form.FindAll("input[type=password]");

        await fields[0].InputAsync(new() { Value = "Abc124" });
        await fields[1].InputAsync(new() { Value = "Novy123" });
        await fields[2].InputAsync(new() { Value = "Novy123" });
        await form.Find("button.btn-primary").ClickAsync(new());
        // A wrong old password fails with the general message.
        Assert.Equal("Nebylo možné změnit heslo.", form.Find(".error-info").TextContent);

        // The fields are looked up again because the failed attempt re-rendered the form. Only the
        // old password is retyped; the new values typed before are still in place, since the
        // change succeeds.
        await form.FindAll("input[type=password]")[0].InputAsync(new() { Value = "Abc123" });
        await form.Find("button.btn-primary").ClickAsync(new());
        Assert.True(await this.Membership().CheckLoginAsync("jan@example.com", "Novy123", "base"));
    }

    [Fact]
    public async Task ConfirmationLinkConfirmsTheMemberAndAWrongTokenFails()
    {
        this.Configure(cfg => { cfg.ConfirmEmail = true; cfg.RegistrationEmailUUID = "reg"; });
        this.SaveMail("reg", "Token={Token:url}");
        await this.RegisterAsync("jan@example.com");

        // A forged token fails, and the still unconfirmed member cannot sign in even with the
        // right password.
        var failed = Render<MembershipConfirm>(p => p.Add(c => c.UserName, "jan@example.com").Add(c => c.Token, "forged"));
        Assert.Contains("Nebylo možné potvrdit uživatele.", failed.Find(".confirmation-failed").TextContent);
        Assert.False(await this.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));

        // The token from the registration mail confirms jan, after which the same password signs
        // in.
        var token = MembershipHostExtensions.TokenIn(this.Mails()[0]);
        var confirmed = Render<MembershipConfirm>(p => p.Add(c => c.UserName, "jan@example.com").Add(c => c.Token, token));
        Assert.Contains("Uživatel byl v pořádku potvrzen.", confirmed.Find(".confirmation-success").TextContent);
        Assert.True(await this.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));
    }
}
