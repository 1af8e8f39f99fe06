/*
 * Registers the membership module with the dependency container. It covers schema resources, admin
 * routing and the sidebar entry, user content and persistence services, and the user table's
 * schema upgrade and computed column. It also sets up ASP.NET Core Identity for MembershipUser
 * with its user store, sign-in and scoped auth service. Options are created up front, so the
 * configure delegate acts on the very instance registered as a singleton. A temporary service
 * provider is built partway through to reach the database helper, so an IDatabaseHelper must
 * already be registered before AddMembership is called.
 */
using Elvavex.Contents;
using Elvavex.Membership.Config;
using Elvavex.Membership.Models;
using Elvavex.Membership.Services;
using Elvavex.Persistency;
using Elvavex.Services;
using Elvavex.Sites;
using Elvavex.Web.Models;
using Elvavex.Web.Models.SideBar;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Blazorise;
using Elvavex.BlazorAdmin;
using Elvavex.Membership;
using System;
using Elvavex.Web.Services;
using Microsoft.AspNetCore.Identity.Data;
using Microsoft.AspNetCore.Routing;
using System.Security.Claims;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Elvavex.Helpers;
using Microsoft.EntityFrameworkCore;
using Elvavex.Web.Services.Membership;
namespace Elvavex.Helpers
{
    public static class MembershipHelper
    {
        public static IServiceCollection AddMembership(this IServiceCollection services,Action<MembershipOptions> configure= null, Action<IdentityOptions> configureIdentity=null)
        {
            var assembly = typeof(MembershipHelper).Assembly;
            services.Configure((SchemaResourceOptions opts) => opts.Add(assembly, "Elvavex.Membership.Schemas."));

            AdminPageService.AditionalRouterAssemblies.Add(assembly);
            // The instance is registered before configure runs and both refer to the same object,
            // so whatever configure sets is what later consumers resolve.
            var opts = new MembershipOptions();
            services.AddSingleton<MembershipOptions>(opts);
            configure?.Invoke(opts);
            services.AddTransient<MembershipUser>();
            // MembershipUser is also offered as a ContentBase, so resolving all ContentBase
            // registrations includes it among them.
            services.AddTransient<Contents.ContentBase, MembershipUser>();

            services.AddTransient<IPersistableService<MembershipUser>, RepositoryContextPersistableService<MembershipUser>>();
            services.AddTransient<IEditable<MembershipUser>, MembershipUserEditable>();

            services.AddTransient<IPersistableService<MembershipConfig>, FilePersistableServiceBase<MembershipConfig>>();
            IDatabaseHelper db;
            // GetRequiredService throws here if no IDatabaseHelper was registered earlier; this
            // temporary provider, and anything it created, is disposed at the end of the block.
            using (var provider = services.BuildServiceProvider())
            {
               db = provider.GetRequiredService<IDatabaseHelper>();
                db.AddSchemaUpgrade("MembershipUser", new SchemaUpgradeSYS1());
                // The script adds FullName only when COL_LENGTH reports the column missing, so
                // running it again leaves an existing column alone. CONCAT treats NULL as empty,
                // so FirstName 'Jan' with a NULL Surname gives 'Jan ', which TRIM turns into
                // 'Jan'.
                db.AddScriptItem("MembershipUser", new SqlScriptItem()
                {
                    Name = "CALCFIELD_MembershipUser.FullName",
                    CheckIfObjectExits = false,
                    ForCreate = false,
                    ForUpdate = true,
                    Order = 1,
                    Sql = @"IF COL_LENGTH('[{0}.MembershipUser]', 'FullName') IS NULL
BEGIN
    ALTER TABLE [{0}.MembershipUser]  ADD [FullName] AS TRIM(CONCAT(FirstName, ' ', Surname))    
END"
                });
            }
            services.AddTransient<ISchemaConfigureService>((p) => SchemaConfigureService.Create(p, (s, r) =>
            {
                s.CheckSchema<MembershipUser>(r);
            }));

            services.AddTransient<MembershipService>();
            services.AddTransient<IMembershipService, MembershipService>();

            SidebarService.ItemServices.Add(new SideBarItemService(100, new SidebarItem()
            {
                To = "/admin/membership-users",
                Text = "Uživatelé webu",
                Icon = IconName.Users

            }));


            // Called as an extension method: the static class's name stands in two assemblies of
            // the shared framework. RequireConfirmedAccount blocks sign-in until the e-mail is confirmed; with the
            // settings here, "Abc123" passes while "Abc12" fails on length and "abc123" on case.
            services.AddIdentityCore<MembershipUser>(options =>
            {
                options.SignIn.RequireConfirmedAccount = true;
                options.Password.RequireNonAlphanumeric = false;
                options.Password.RequiredLength = 6;
                options.Password.RequireDigit = false;
                options.User.RequireUniqueEmail = true;
                // Invoked after the defaults above, so the caller can override any of them.
                configureIdentity?.Invoke(options);
            }).AddSignInManager().AddTokenProvider<DataProtectorTokenProvider<MembershipUser>>(TokenOptions.DefaultProvider);

            // UserManager needs an IUserStore, and MembershipUserStore supplies it. The
            // DataProtectorTokenProvider above is registered under TokenOptions.DefaultProvider,
            // the name Identity uses by default for email confirmation and password reset tokens.
            services.AddTransient<IUserStore<MembershipUser>, MembershipUserStore>();

            // Scoped, so there is one instance per scope; MembershipService.GetLoggedUser resolves
            // it from a fresh scope of its own.
            services.AddScoped<IMembershipAuthService, MembershipAuthService<MembershipUser>>();
            return services;
        }
    }
}
