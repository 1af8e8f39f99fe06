/*
 * Builds the membership module into three kinds of test host: a bare service provider, a bUnit
 * render context and the example web site. Each host has its own temporary data folder, which is
 * deleted when the host is disposed. The extension methods work on any IMembershipHost through its
 * Provider. Start assigns the static Environment.Provider and runs every registered schema check
 * for one repository. The other helpers register members, change and save the base config, store
 * mail templates and read back the mails written as files under the folder's mails directory.
 * Because that service locator is one static slot, parallel tests would overwrite each other's
 * provider, so parallelization is turned off.
 */
using System.Text.RegularExpressions;
using Bunit;
using Elvavex.Contents;
using Elvavex.Core;
using Elvavex.Helpers;
using Elvavex.Membership.Config;
using Elvavex.Membership.Models;
using Elvavex.Membership.Services;
using Elvavex.Persistency;
using Elvavex.Web.Mails;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvavex.Membership.Tests;

/// <summary>A host of the module on a fresh temporary data folder.</summary>
public interface IMembershipHost
{
    string Folder { get; }
    IServiceProvider Provider { get; }
}

public static class MembershipHostExtensions
{
    /// <summary>
    /// The GUID in N format is 32 hex digits with no dashes, which makes every folder unique, so no
    /// two hosts share databases or mails.
    /// </summary>
    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "elvavex-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The module as a host joins it: the stand-in's setup, AddMembership(), Identity's cookies.</summary>
    public static void AddHost(IServiceCollection services, string folder)
    {
        services.AddLogging();
        services.AddElvavex(folder);
        services.AddMembership();
        // Adds Identity's cookie schemes with the application scheme as the default, as a host
        // adds them next to AddMembership.
        services.AddAuthentication(IdentityConstants.ApplicationScheme).AddIdentityCookies();
    }

    /// <summary>Sets the service locator and runs the host's schema check.</summary>
    public static void Start(this IMembershipHost host, string repository = "base")
    {
        // Whichever host started last owns the locator. The repository argument names the database
        // each schema check prepares; it is "base" unless a test moves members elsewhere.
        Environment.Provider = host.Provider;
        foreach (var schema in host.Provider.GetServices<ISchemaConfigureService>()) schema.Configure(repository);
    }

    public static void Delete(string folder)
    {
        // Pooled SQLite connections can keep database files open and make the recursive delete
        // fail, so every pool is cleared first.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    public static MembershipService Membership(this IMembershipHost host) => host.Provider.GetRequiredService<MembershipService>();

    public static async Task<MembershipUser> RegisterAsync(this IMembershipHost host, string email, string password = "Abc123")
    {
        // Registers through the module's own service rather than through UserManager, then sets
        // the password in a second call. The default password Abc123 is the one the tests sign in
        // with.
        var user = await host.Membership().RegisterUser(new MemberRegistrationModel { Email = email }.GetUser());
        await host.Membership().SetPasswordAsync(user, password);
        return user;
    }

    public static void Configure(this IMembershipHost host, Action<MembershipConfig> change)
    {
        // Only the base site's config is changed, and it is saved so that later reads through the
        // service see the new values.
        var cfg = host.Membership().GetConfig("base");
        change(cfg);
        cfg.Save();
    }

    /// <summary>
    /// The UUID is also used as the subject, and it is the key that config fields such as
    /// ConfirmedEmailUUID refer to.
    /// </summary>
    public static void SaveMail(this IMembershipHost host, string uuid, string text)
        => host.Provider.GetRequiredService<IPersistableService<MailConfig>>().Save(new MailConfig { UUID = uuid, SiteName = "base", Subject = uuid, Text = text });

    public static string[] Mails(this IMembershipHost host)
    {
        var folder = Path.Combine(host.Folder, "mails");
        // Ordering by file name gives a stable order for tests that index into the array. A
        // missing folder yields an empty array.
        return Directory.Exists(folder) ? Directory.GetFiles(folder).Order().Select(File.ReadAllText).ToArray() : [];
    }

    /// <summary>
    /// Captures the Token query value up to the next quote or ampersand and unescapes it, so
    /// Token=a%2Bb&amp;x gives a+b. When there is no match, Groups[1].Value is empty, so the result
    /// is an empty string.
    /// </summary>
    public static string TokenIn(string mail) => Uri.UnescapeDataString(Regex.Match(mail, "Token=([^\"&]+)").Groups[1].Value);
}

public sealed class MembershipHost : IMembershipHost, IDisposable
{
    public string Folder { get; } = MembershipHostExtensions.NewFolder();
    public IServiceProvider Provider { get; }

    /// <summary>
    /// Starts at once on the base repository, so a test can call the service as soon as the host
    /// exists.
    /// </summary>
    public MembershipHost()
    {
        var services = new ServiceCollection();
        MembershipHostExtensions.AddHost(services, Folder);
        Provider = services.BuildServiceProvider();
        this.Start();
    }

    public void Dispose()
    {
        ((ServiceProvider)Provider).Dispose();
        // The provider is disposed before the folder is deleted, so its services are released
        // before their files go.
        MembershipHostExtensions.Delete(Folder);
    }
}

/// <summary>Renders the module's components (bUnit) in an interactive server circuit.</summary>
public abstract class ComponentTest : BunitContext, IMembershipHost
{
    public string Folder { get; } = MembershipHostExtensions.NewFolder();
    public IServiceProvider Provider => Services;
    protected NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// configure runs after AddHost, so a test's own registrations are added later and win when a
    /// single service is resolved.
    /// </summary>
    protected ComponentTest(Action<IServiceCollection> configure = null)
    {
        MembershipHostExtensions.AddHost(Services, Folder);
        configure?.Invoke(Services);
        // Loose JSInterop answers JavaScript calls, including those made by the protected storage,
        // with default values instead of throwing.
        Services.AddScoped<ProtectedSessionStorage>();
        AddAuthorization();
        // Declares the renderer as an interactive Server renderer, so components take their
        // interactive-server code paths.
        SetRendererInfo(new RendererInfo("Server", true));
        JSInterop.Mode = JSRuntimeMode.Loose;
        this.Start();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        MembershipHostExtensions.Delete(Folder);
    }
}

/// <summary>The example site, the module's host, in ASP.NET's test host.</summary>
public sealed class ExampleSite : WebApplicationFactory<Program>, IMembershipHost
{
    public string Folder { get; } = MembershipHostExtensions.NewFolder();
    public IServiceProvider Provider => Services;

    /// <summary>
    /// Sends the site's DataFolder setting to this host's temporary folder, so the databases and
    /// mails the site writes can be inspected and deleted.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("DataFolder", Folder);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        MembershipHostExtensions.Delete(Folder);
    }
}
