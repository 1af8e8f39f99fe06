using System.Text.RegularExpressions;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Membership.Config;
using Elvavex.Membership.Models;
using Elvavex.Membership.Services;
using Elvavex.Persistency;
using Elvavex.Web.Mails;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Membership.Tests;

public class MembershipServiceTests
{
    static async Task<MembershipUser> register(MembershipHost host, string email, string password = "Abc123")
    {
        var user = await host.Membership.RegisterUser(new MemberRegistrationModel { Email = email }.GetUser());
        await host.Membership.SetPasswordAsync(user, password);
        return user;
    }

    static void saveMail(MembershipHost host, string uuid, string text)
        => host.Services.GetRequiredService<IPersistableService<MailConfig>>().Save(new MailConfig { UUID = uuid, SiteName = "base", Subject = uuid, Text = text });

    static string[] mails(MembershipHost host)
    {
        var folder = Path.Combine(host.Folder, "mails");
        return Directory.Exists(folder) ? Directory.GetFiles(folder).Order().Select(File.ReadAllText).ToArray() : [];
    }

    static string tokenIn(string mail) => Uri.UnescapeDataString(Regex.Match(mail, "Token=([^\"&]+)").Groups[1].Value);

    [Fact]
    public async Task RegisteredMemberSignsInWithHisPasswordOnly()
    {
        using var host = new MembershipHost();
        await register(host, "jan@example.com");

        Assert.True(await host.Membership.CheckLoginAsync("jan@example.com", "Abc123", "base"));
        Assert.False(await host.Membership.CheckLoginAsync("jan@example.com", "Abc124", "base"));
    }

    [Fact]
    public void GetConfigStoresTheConfigOnFirstUseUnderBaseAndTheDefaultModule()
    {
        using var host = new MembershipHost();
        var cfg = host.Membership.GetConfig(" ", "");

        Assert.Equal(("base", "default"), (cfg.SiteName, cfg.ModuleKey));
        Assert.False(new MembershipConfig("base", "default").AsActual()!.IsDummy);
    }

    [Fact]
    public async Task ConfirmEmailKeepsANewMemberOutUntilConfirmedAndMailsHim()
    {
        using var host = new MembershipHost();
        var cfg = host.Membership.GetConfig("base");
        cfg.ConfirmEmail = true;
        cfg.ConfirmedEmailUUID = "confirmed";
        cfg.Save();
        saveMail(host, "confirmed", "Účet {UserName} je potvrzen.");
        var user = await register(host, "jan@example.com");

        Assert.False(user.EmailConfirmed);
        Assert.False(await host.Membership.CheckLoginAsync("jan@example.com", "Abc123", "base"));

        await host.Membership.ConfirmUserEmail(user);

        Assert.True(host.Membership.GetUser("jan@example.com").EmailConfirmed);
        Assert.True(await host.Membership.CheckLoginAsync("jan@example.com", "Abc123", "base"));
        Assert.Contains("To: jan@example.com", Assert.Single(mails(host)));
        Assert.Contains("Účet jan@example.com je potvrzen.", mails(host)[0]);
    }

    [Fact]
    public async Task RepositoryNamePicksTheMembersDatabase()
    {
        using var host = new MembershipHost();
        var cfg = host.Membership.GetConfig("base");
        cfg.RepositoryName = "members";
        cfg.Save();
        foreach (var schema in host.Services.GetServices<ISchemaConfigureService>()) schema.Configure("members");

        await register(host, "jan@example.com");

        Assert.NotNull(host.Membership.GetUser("jan@example.com"));
        using var ctx = RepositoryDbContext.Create("base");
        Assert.Empty(ctx.Set<MembershipUser>());
    }

    [Fact]
    public async Task VerifyTokenAcceptsOnlyTheMembersOwnUnalteredTokens()
    {
        using var host = new MembershipHost();
        var jan = await register(host, "jan@example.com");
        var petr = await register(host, "petr@example.com");
        using var scope = host.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();
        var reset = await users.GeneratePasswordResetTokenAsync(jan);
        var confirm = await users.GenerateEmailConfirmationTokenAsync(jan);

        Assert.True(await host.Membership.VerifyTokenAsync(jan, reset, MembershipTokenType.PasswordResetToken));
        Assert.True(await host.Membership.VerifyTokenAsync(jan, confirm, MembershipTokenType.EmailConfirmationToken));
        Assert.False(await host.Membership.VerifyTokenAsync(jan, "", MembershipTokenType.PasswordResetToken));
        Assert.False(await host.Membership.VerifyTokenAsync(petr, reset, MembershipTokenType.PasswordResetToken));
        Assert.False(await host.Membership.VerifyTokenAsync(jan, reset[..^6] + "AAAAAA", MembershipTokenType.PasswordResetToken));
    }

    [Fact]
    public async Task MailsCarryAFreshTokenThroughTheirLinkToEachListedMail()
    {
        using var host = new MembershipHost();
        var cfg = host.Membership.GetConfig("base");
        cfg.RegistrationEmailUUID = "welcome,,confirm";
        cfg.ResetPasswordEmailUUID = "reset";
        cfg.Save();
        saveMail(host, "welcome", "Vítejte {FirstName}");
        saveMail(host, "confirm", "<a href=\"/membership/confirm?UserName={UserName:url}&Token={Token:url}\">potvrdit</a>");
        saveMail(host, "reset", "<a href=\"/membership/changepassword?UserName={UserName:url}&Token={Token:url}\">změnit</a>");
        var jan = await register(host, "jan@example.com");

        await host.Membership.SendPasswordResetEmail(jan, null);

        var sent = mails(host);
        Assert.Equal(3, sent.Length);
        Assert.All(sent, mail => Assert.StartsWith("To: jan@example.com", mail));
        Assert.Contains("UserName=jan%40example.com", sent[1]);
        Assert.True(await host.Membership.VerifyTokenAsync(jan, tokenIn(sent[1]), MembershipTokenType.EmailConfirmationToken));
        Assert.True(await host.Membership.VerifyTokenAsync(jan, tokenIn(sent[2]), MembershipTokenType.PasswordResetToken));

        cfg.ResetPasswordEmailUUID = "missing";
        cfg.Save();
        await Assert.ThrowsAsync<Exception>(() => host.Membership.SendPasswordResetEmail(jan));
    }

    [Fact]
    public async Task BlockingKeepsTheMemberOutUntilUnblockedOrTheDatePasses()
    {
        using var host = new MembershipHost();
        var jan = await register(host, "jan@example.com");

        await host.Membership.BlockUser(jan);
        Assert.True(host.Membership.GetUser("jan@example.com").IsLocked);
        Assert.False(await host.Membership.CheckLoginAsync("jan@example.com", "Abc123", "base"));

        await host.Membership.UnblockUser(jan);
        Assert.False(host.Membership.GetUser("jan@example.com").IsLocked);
        Assert.True(await host.Membership.CheckLoginAsync("jan@example.com", "Abc123", "base"));

        var until = DateTime.Now.AddSeconds(2);
        await host.Membership.BlockUser(jan, until);
        Assert.False(await host.Membership.CheckLoginAsync("jan@example.com", "Abc123", "base"));
        await Task.Delay(until - DateTime.Now + TimeSpan.FromMilliseconds(100));
        Assert.True(await host.Membership.CheckLoginAsync("jan@example.com", "Abc123", "base"));
    }

    [Fact]
    public async Task LookupFindsMembersByAPartOfTheirName()
    {
        using var host = new MembershipHost();
        await register(host, "jan@example.com");
        await register(host, "petr@example.com");
        var lookup = new MemberLookupOptions();

        var found = (await lookup.GetData(" JAN ")).Cast<MembershipUser>();
        Assert.Equal("jan@example.com", lookup.GetLookupText(Assert.Single(found)));
        Assert.Equal(2, (await lookup.GetData("")).Cast<object>().Count());
        Assert.Equal("petr@example.com", await lookup.GetSelectedText("petr@example.com"));
        Assert.Null(await lookup.GetSelectedText("nikdo@example.com"));
    }

    [Fact]
    public async Task SchemaCheckAddsMembershipUUIDToATableThatPredatesIt()
    {
        using var host = new MembershipHost();
        await register(host, "jan@example.com");
        using (var ctx = RepositoryDbContext.Create("base"))
        {
            ctx.Database.ExecuteSqlRaw("ALTER TABLE [base.MembershipUser] DROP COLUMN [MembershipUUID]");
            ctx.Database.ExecuteSqlRaw("DELETE FROM [__SchemaVersions]");
        }

        foreach (var schema in host.Services.GetServices<ISchemaConfigureService>()) schema.Configure("base");

        var user = host.Membership.GetUser("jan@example.com");
        user.MembershipUUID = "m-1";
        host.Membership.UpdateUser(user);
        Assert.Equal("m-1", host.Membership.GetUser("jan@example.com").MembershipUUID);
    }

    [Fact]
    public async Task UpdateUserSavesTheMemberAndPasswordRulesAreReported()
    {
        using var host = new MembershipHost();
        var jan = await register(host, "jan@example.com");

        jan.FirstName = "Jan";
        host.Membership.UpdateUser(jan);

        Assert.Equal("Jan", host.Membership.GetUser("jan@example.com").FirstName);
        Assert.Equal(["PasswordTooShort", "PasswordRequiresUpper"], (await host.Membership.CheckPasswordValid("abc12")).Select(e => e.Code));
        Assert.Null(await host.Membership.CheckPasswordValid("Abc123"));
    }
}
