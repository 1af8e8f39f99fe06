// Stand-in for the Elvavex framework's persistence: contents in their repository's database,
// configs as one JSON file per key in the data folder.
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvavex.Contents;
using Elvavex.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Persistency
{
    public interface IPersistableService<T> where T : class
    {
        /// <summary>The stored item with key's key, or null.</summary>
        T? Get(T key);
        void Save(T item);
        void Delete(T item);
    }

    public class RepositoryContextPersistableService<T> : IPersistableService<T> where T : ContentBase
    {
        public T? Get(T key)
        {
            using var ctx = RepositoryDbContext.Create(key.Repository);
            return ctx.Set<T>().FirstOrDefault(it => it.UUID == key.UUID);
        }

        public void Save(T item)
        {
            using var ctx = RepositoryDbContext.Create(item.Repository);
            ctx.Save(item);
        }

        public void Delete(T item)
        {
            using var ctx = RepositoryDbContext.Create(item.Repository);
            ctx.Remove((object)item);
            ctx.SaveChanges();
        }
    }

    /// <summary>An item kept as a JSON file, named by its FileKey.</summary>
    public interface IFileContent
    {
        string FileKey { get; }
        bool IsDummy { get; set; }
    }

    public class FilePersistableServiceBase<T>(ElvavexOptions options) : IPersistableService<T> where T : class, IFileContent
    {
        public T? Get(T key)
        {
            var path = PathOf(options, typeof(T), key.FileKey);
            if (!File.Exists(path)) return null;
            var item = JsonSerializer.Deserialize<T>(File.ReadAllText(path))!;
            item.IsDummy = false;
            return item;
        }

        public void Save(T item) => Write(options, item);

        public void Delete(T item) => File.Delete(PathOf(options, typeof(T), item.FileKey));

        internal static string PathOf(ElvavexOptions options, Type type, string key)
            => Path.Combine(options.DataFolder, type.Name, string.Concat(key.Split(Path.GetInvalidFileNameChars())) + ".json");

        internal static void Write(ElvavexOptions options, IFileContent item)
        {
            var path = PathOf(options, item.GetType(), item.FileKey);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(item, item.GetType(), new JsonSerializerOptions { WriteIndented = true }));
            item.IsDummy = false;
        }
    }
}

namespace Elvavex.WebModules.Configs
{
    /// <summary>A module's settings for one site and module key, kept as a file.</summary>
    public abstract class ModuleConfigBase : Persistency.IFileContent
    {
        public string SiteName { get; set; } = "";
        public string ModuleKey { get; set; } = "";
        [JsonIgnore] public bool IsDummy { get; set; } = true;
        [JsonIgnore] public virtual string FileKey => $"{SiteName}.{ModuleKey}";

        public void Save() => Persistency.FilePersistableServiceBase<ModuleConfigBase>.Write(Core.Environment.Provider!.GetRequiredService<ElvavexOptions>(), this);
    }
}
