using Elvavex.Contents;
using Elvavex.Core;
using Elvavex.Helpers;
using Elvavex.Membership.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvavex.Membership.Tests;

/// <summary>
/// The module as a host joins it: the stand-in's setup, AddMembership(), Identity's cookies and the
/// schema check of repository "base", on a fresh temporary data folder.
/// </summary>
public sealed class MembershipHost : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "elvavex-tests-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services { get; }
    public MembershipService Membership => Services.GetRequiredService<MembershipService>();

    public MembershipHost(Action<IServiceCollection> configure = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddElvavex(Folder);
        services.AddMembership();
        services.AddAuthentication(IdentityConstants.ApplicationScheme).AddIdentityCookies();
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        Environment.Provider = Services;
        foreach (var schema in Services.GetServices<ISchemaConfigureService>()) schema.Configure("base");
    }

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
