// Stand-in for the Elvavex framework (which can't be had here): its service locator and the
// host's setup call, made before AddMembership().
using Elvavex.Contents;
using Elvavex.Persistency;
using Elvavex.Services;
using Elvavex.Web;
using Elvavex.Web.Mails;
using Elvavex.Web.Services;
using Elvavex.Web.Services.State;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Core
{
    /// <summary>The framework's static service locator; the host sets Provider at start.</summary>
    public static class Environment
    {
        public static IServiceProvider? Provider { get; set; }

        public static T? GetService<T>() => Provider is null ? default : Provider.GetService<T>();
    }

    /// <summary>Where the stand-in keeps its data: one SQLite file per repository, configs as JSON files, mails as files.</summary>
    public class ElvavexOptions
    {
        public string DataFolder { get; set; } = "data";
        public string MailFolder { get; set; } = "data/mails";
    }

    public static class ElvavexServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the stand-in framework's services. The database helper is one shared instance, so
        /// the upgrades AddMembership() records through a temporary provider reach the app.
        /// </summary>
        public static IServiceCollection AddElvavex(this IServiceCollection services, string dataFolder, string? mailFolder = null)
        {
            services.AddSingleton(new ElvavexOptions { DataFolder = dataFolder, MailFolder = mailFolder ?? Path.Combine(dataFolder, "mails") });
            services.AddSingleton<IDatabaseHelper>(new DatabaseHelper());
            services.AddHttpContextAccessor();
            services.AddDataProtection();
            services.AddSingleton<FrontHtmlService>();
            services.AddTransient<EditableService>();
            services.AddTransient<MessageService>();
            services.AddTransient<IPersistableService<MailConfig>, FilePersistableServiceBase<MailConfig>>();
            services.AddTransient<DevGridService>();
            services.AddTransient<RepositoryService>();
            services.AddScoped<IModalService, ModalService>();
            services.AddScoped<DefaultStateManager>();
            return services;
        }
    }
}
