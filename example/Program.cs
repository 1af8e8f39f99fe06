using Elvavex.BlazorAdmin;
using Elvavex.Contents;
using Elvavex.Core;
using Elvavex.Helpers;
using Example.Components;
using Microsoft.AspNetCore.Identity;

var builder = WebApplication.CreateBuilder(args);

// The stand-in framework's setup comes first: AddMembership() reaches its database helper.
builder.Services.AddElvavex(Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["DataFolder"] ?? "data"), builder.Configuration["MailFolder"]);
builder.Services.AddMembership();
builder.Services.AddAuthentication(IdentityConstants.ApplicationScheme).AddIdentityCookies();
builder.Services.AddControllers();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
// This comes right after Build so that code going through Elvavex.Core.Environment, such as
// RepositoryDbContext.Create, can resolve the app's services. While Provider is null, GetService
// gives default.
Elvavex.Core.Environment.Provider = app.Services;
foreach (var schema in app.Services.GetServices<ISchemaConfigureService>()) schema.Configure("base");

app.MapStaticAssets();
app.UseAuthentication();
app.UseAntiforgery();
app.MapControllers();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(AdminPageService.AditionalRouterAssemblies.Distinct().ToArray());
app.Run();

public partial class Program { }
