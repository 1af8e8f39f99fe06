/*
 * Tests MembershipService with a new MembershipHost per test, so each test starts with empty
 * SQLite data and no mail files, and all of them are removed on dispose. State is arranged either
 * through the host helpers, which call the service, or directly through Identity's UserManager
 * taken from a service scope. Results are then read back through the service itself, mostly
 * CheckLoginAsync and GetUser. Mail behaviour is checked against the files written into the host
 * folder, and config changes go through the saved base config, which the service reads on later
 * calls.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Membership.Config;
using Elvavex.Membership.Models;
using Elvavex.Membership.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Membership.Tests;

public class MembershipServiceTests
{
    [Fact]
    public async Task RegisteredMemberSignsInWithHisPasswordOnly()
    {
        using var host = new MembershipHost();
        await host.RegisterAsync("jan@example.com");

        // Sign-in succeeds only for a known email with the exact password: changing the last
        // digit, or using an address nobody registered, both give false.
        Assert.True(await host.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));
        Assert.False(await host.Membership().CheckLoginAsync("jan@example.com", "Abc124", "base"));
        Assert.False(await host.Membership().CheckLoginAsync("nikdo@example.com", "Abc123", "base"));

        // A member created directly through UserManager, skipping RegisterUser, can also sign in
        // once its email is marked confirmed.
        var eva = new MemberRegistrationModel { Email = "eva@example.com" }.GetUser();
        eva.EmailConfirmed = true;
        // UserManager is resolved inside a scope, the lifetime Identity gives it.
        using var scope = host.Provider.CreateScope();
        Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>().CreateAsync(eva, "Abc123")).Succeeded);
        Assert.True(await host.Membership().CheckLoginAsync("eva@example.com", "Abc123", "base"));
    }

    [Fact]
    public void GetConfigStoresTheConfigOnFirstUseUnderBaseAndTheDefaultModule()
    {
        using var host = new MembershipHost();
        // Blank site and module names fall back to "base" and "default". The second assert shows
        // the config was also stored, because a fresh load under that key is not a dummy.
        var cfg = host.Membership().GetConfig(" ", "");

        Assert.Equal(("base", "default"), (cfg.SiteName, cfg.ModuleKey));
        Assert.False(new MembershipConfig("base", "default").AsActual()!.IsDummy);
    }

    [Fact]
    public async Task ConfirmEmailKeepsANewMemberOutUntilConfirmedAndMailsHim()
    {
        using var host = new MembershipHost();
        // With ConfirmEmail on, registration leaves the member unconfirmed and unable to sign in.
        // Confirming sends the mail named by ConfirmedEmailUUID, with {UserName} filled in.
        host.Configure(cfg => { cfg.ConfirmEmail = true; cfg.ConfirmedEmailUUID = "confirmed"; });
        host.SaveMail("confirmed", "Účet {UserName} je potvrzen.");
        var user = await host.RegisterAsync("jan@example.com");

        Assert.False(user.EmailConfirmed);
        Assert.False(await host.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));

        await host.Membership().ConfirmUserEmail(user);

        Assert.True(host.Membership().GetUser("jan@example.com").EmailConfirmed);
        Assert.True(await host.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));
        // Exactly one mail exists: with no registration mail configured, only the confirmation
        // sends one.
        Assert.Contains("To: jan@example.com", Assert.Single(host.Mails()));
        Assert.Contains("Účet jan@example.com je potvrzen.", host.Mails()[0]);
    }

    [Fact]
    public async Task RepositoryNamePicksTheMembersDatabase()
    {
        using var host = new MembershipHost();
        // The saved config sends members to the "members" repository, which gets its schema only
        // once Start runs for it. The base database's member table then stays empty.
        host.Configure(cfg => cfg.RepositoryName = "members");
        host.Start("members");

        await host.RegisterAsync("jan@example.com");

        Assert.NotNull(host.Membership().GetUser("jan@example.com"));
        using var ctx = RepositoryDbContext.Create("base");
        Assert.Empty(ctx.Set<MembershipUser>());
    }

    [Fact]
    public async Task VerifyTokenAcceptsOnlyTheMembersOwnUnalteredTokens()
    {
        using var host = new MembershipHost();
        var jan = await host.RegisterAsync("jan@example.com");
        var petr = await host.RegisterAsync("petr@example.com");
        using var scope = host.Provider.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();
        var reset = await users.GeneratePasswordResetTokenAsync(jan);
        var confirm = await users.GenerateEmailConfirmationTokenAsync(jan);

        // Tokens come straight from Identity. Rejected cases are an empty token, another member's
        // token, and a token whose last six characters, cut off by [..^6], are replaced with
        // AAAAAA.
        Assert.True(await host.Membership().VerifyTokenAsync(jan, reset, MembershipTokenType.PasswordResetToken));
        Assert.True(await host.Membership().VerifyTokenAsync(jan, confirm, MembershipTokenType.EmailConfirmationToken));
        Assert.False(await host.Membership().VerifyTokenAsync(jan, "", MembershipTokenType.PasswordResetToken));
        Assert.False(await host.Membership().VerifyTokenAsync(petr, reset, MembershipTokenType.PasswordResetToken));
        Assert.False(await host.Membership().VerifyTokenAsync(jan, reset[..^6] + "AAAAAA", MembershipTokenType.PasswordResetToken));
    }

    [Fact]
    public async Task MailsCarryAFreshTokenThroughTheirLinkToEachListedMail()
    {
        using var host = new MembershipHost();
        // The list "welcome,,confirm" has an empty entry between its two names, and no mail is
        // sent for it. Registration therefore sends two mails and the reset adds a third, giving
        // welcome, confirm and reset at indexes 0 to 2.
        host.Configure(cfg => { cfg.RegistrationEmailUUID = "welcome,,confirm"; cfg.ResetPasswordEmailUUID = "reset"; });
        host.SaveMail("welcome", "Vítejte {FirstName}");
        // The :url format URL-encodes a value, so @ appears as %40 and TokenIn must unescape the
        // token before it can be verified.
        host.SaveMail("confirm", "<a href=\"/membership/confirm?UserName={UserName:url}&Token={Token:url}\">potvrdit</a>");
        host.SaveMail("reset", "<a href=\"/membership/changepassword?UserName={UserName:url}&Token={Token:url}\">změnit</a>");
        var jan = await host.RegisterAsync("jan@example.com");

        await host.Membership().SendPasswordResetEmail(jan, null);

        var sent = host.Mails();
        Assert.Equal(3, sent.Length);
        Assert.All(sent, mail => Assert.StartsWith("To: jan@example.com", mail));
        Assert.Contains("UserName=jan%40example.com", sent[1]);
        Assert.True(await host.Membership().VerifyTokenAsync(jan, MembershipHostExtensions.TokenIn(sent[1]), MembershipTokenType.EmailConfirmationToken));
        Assert.True(await host.Membership().VerifyTokenAsync(jan, MembershipHostExtensions.TokenIn(sent[2]), MembershipTokenType.PasswordResetToken));

        // When the reset UUID names a mail that was never saved, sending fails. ThrowsAsync
        // matches the exact type, so the error is a plain Exception.
        host.Configure(cfg => cfg.ResetPasswordEmailUUID = "missing");
        await Assert.ThrowsAsync<Exception>(() => host.Membership().SendPasswordResetEmail(jan));
    }

    [Fact]
    public async Task BlockingKeepsTheMemberOutUntilUnblockedOrTheDatePasses()
    {
        using var host = new MembershipHost();
        var jan = await host.RegisterAsync("jan@example.com");

        await host.Membership().BlockUser(jan);
        Assert.True(host.Membership().GetUser("jan@example.com").IsLocked);
        Assert.False(await host.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));

        await host.Membership().UnblockUser(jan);
        Assert.False(host.Membership().GetUser("jan@example.com").IsLocked);
        Assert.True(await host.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));

        // Blocks until two seconds from now, then waits until 100 ms past that time. The lock
        // expires by itself and sign-in works again without UnblockUser.
        var until = DateTime.Now.AddSeconds(2);
        await host.Membership().BlockUser(jan, until);
        Assert.False(await host.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));
        await Task.Delay(until - DateTime.Now + TimeSpan.FromMilliseconds(100));
        Assert.True(await host.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));
    }

    [Fact]
    public async Task LookupFindsMembersByAPartOfTheirName()
    {
        using var host = new MembershipHost();
        await host.RegisterAsync("jan@example.com");
        await host.RegisterAsync("petr@example.com");
        var lookup = new MemberLookupOptions();

        var found = (await lookup.GetData(" JAN ")).Cast<MembershipUser>();
        Assert.Equal("jan@example.com", lookup.GetLookupText(Assert.Single(found)));
        Assert.Equal(2, (await lookup.GetData("")).Cast<object>().Count());
        // GetSelectedText turns a stored value into its display text and returns null for an
        // unknown member.
        Assert.Equal("petr@example.com", await lookup.GetSelectedText("petr@example.com"));
        Assert.Null(await lookup.GetSelectedText("nikdo@example.com"));
    }

    [Fact]
    public async Task SchemaCheckAddsMembershipUUIDToATableThatPredatesIt()
    {
        using var host = new MembershipHost();
        await host.RegisterAsync("jan@example.com");
        using (var ctx = RepositoryDbContext.Create("base"))
        {
            // Dropping the column and emptying __SchemaVersions leaves a table without
            // MembershipUUID and no recorded version, so the next Start runs the schema check
            // again and must add the column back.
            ctx.Database.ExecuteSqlRaw("ALTER TABLE [base.MembershipUser] DROP COLUMN [MembershipUUID]");
            ctx.Database.ExecuteSqlRaw("DELETE FROM [__SchemaVersions]");
        }

        host.Start();

        var user = host.Membership().GetUser("jan@example.com");
        user.MembershipUUID = "m-1";
        // Saving MembershipUUID and reading it back shows the column exists again and the existing
        // member row survived.
        host.Membership().UpdateUser(user);
        Assert.Equal("m-1", host.Membership().GetUser("jan@example.com").MembershipUUID);
    }

    [Fact]
    public async Task UpdateUserSavesTheMemberAndPasswordRulesAreReported()
    {
        using var host = new MembershipHost();
        var jan = await host.RegisterAsync("jan@example.com");

        jan.FirstName = "Jan";
        host.Membership().UpdateUser(jan);

        Assert.Equal("Jan", host.Membership().GetUser("jan@example.com").FirstName);
        // Failures come back as Identity error codes in the order asserted: abc12 has only five
        // characters and no upper-case letter. A valid password returns null, not an empty list.
        Assert.Equal(["PasswordTooShort", "PasswordRequiresUpper"], (await host.Membership().CheckPasswordValid("abc12")).Select(e => e.Code));
        Assert.Null(await host.Membership().CheckPasswordValid("Abc123"));
    }
}
