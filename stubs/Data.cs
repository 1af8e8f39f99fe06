// Stand-in for the Elvavex framework's contents: content items kept in SQLite through EF Core, one
// database file per repository, one table [{repository}.{schema}] per content type.
using System.ComponentModel.DataAnnotations.Schema;
using Elvavex.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Contents
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class SchemaAttribute(string name, int version) : Attribute
    {
        public string Name { get; } = name;
        public int Version { get; } = version;

        internal static SchemaAttribute? Of(Type type) => type.GetCustomAttributes(typeof(SchemaAttribute), true).Cast<SchemaAttribute>().FirstOrDefault();
    }

    public abstract class ContentBase
    {
        protected ContentBase(string schemaName) { SchemaName = schemaName; }

        [NotMapped] public string SchemaName { get; }
        public string UUID { get; set; } = "";
        [NotMapped] public string Repository { get; set; } = "base";
        /// <summary>True until the item is loaded from or saved to its repository.</summary>
        [NotMapped] public bool IsDummy { get; set; } = true;
        public virtual int Priority => 0;

        public static T Create<T>() where T : ContentBase, new() => new T { UUID = Guid.NewGuid().ToString() };

        public void Save()
        {
            using var ctx = RepositoryDbContext.Create(Repository);
            ctx.Save(this);
        }
    }

    /// <summary>
    /// The context of one repository. Its model holds every content type registered as ContentBase.
    /// Text columns are created with SQLite's NOCASE collation (see DatabaseHelper), so text compares
    /// case-insensitively as on the SQL Server the module was written for.
    /// </summary>
    public class RepositoryDbContext : DbContext
    {
        public string RepositoryName { get; }
        internal Type[] ContentTypes { get; }

        RepositoryDbContext(DbContextOptions options, string repositoryName, Type[] contentTypes) : base(options)
        {
            RepositoryName = repositoryName;
            ContentTypes = contentTypes;
            ChangeTracker.Tracked += (_, e) =>
            {
                if (e.FromQuery && e.Entry.Entity is ContentBase c) { c.IsDummy = false; c.Repository = RepositoryName; }
            };
        }

        public static RepositoryDbContext Create(string repositoryName)
        {
            var options = Core.Environment.Provider!.GetRequiredService<ElvavexOptions>();
            Directory.CreateDirectory(options.DataFolder);
            var types = Core.Environment.Provider!.GetServices<ContentBase>().Select(c => c.GetType()).Distinct().OrderBy(t => t.FullName).ToArray();
            var builder = new DbContextOptionsBuilder<RepositoryDbContext>()
                .UseSqlite($"Data Source={Path.Combine(options.DataFolder, repositoryName + ".db")}")
                .ReplaceService<IModelCacheKeyFactory, ModelCacheKeyFactory>();
            return new RepositoryDbContext(builder.Options, repositoryName, types);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var type in ContentTypes)
            {
                var entity = modelBuilder.Entity(type);
                // A subclass shares its base type's table.
                if (!ContentTypes.Contains(type.BaseType)) entity.ToTable(TableName(type)).HasKey(nameof(ContentBase.UUID));
            }
        }

        internal string TableName(Type type) => $"{RepositoryName}.{SchemaAttribute.Of(type)?.Name ?? type.Name}";

        /// <summary>Inserts a dummy item or updates a stored one, and writes at once.</summary>
        public void Save<T>(T item) where T : ContentBase
        {
            if (item.IsDummy) Add((object)item);
            else if (Entry((object)item).State == EntityState.Detached) Update((object)item);
            SaveChanges();
            item.IsDummy = false;
            item.Repository = RepositoryName;
        }

        internal void ExecSql(IEnumerable<string> sql, params (string Name, object? Value)[] parameters)
        {
            foreach (var statement in sql)
            {
                using var command = createCommand(statement, parameters);
                command.ExecuteNonQuery();
            }
        }

        internal object? QueryScalar(string sql, params (string Name, object? Value)[] parameters)
        {
            using var command = createCommand(sql, parameters);
            return command.ExecuteScalar();
        }

        System.Data.Common.DbCommand createCommand(string sql, (string Name, object? Value)[] parameters)
        {
            var connection = Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                var p = command.CreateParameter();
                p.ParameterName = name;
                p.Value = value ?? DBNull.Value;
                command.Parameters.Add(p);
            }
            return command;
        }

        class ModelCacheKeyFactory : IModelCacheKeyFactory
        {
            public object Create(DbContext context, bool designTime)
            {
                var ctx = (RepositoryDbContext)context;
                return (ctx.RepositoryName, string.Join(";", ctx.ContentTypes.Select(t => t.AssemblyQualifiedName)), designTime);
            }
        }
    }
}
