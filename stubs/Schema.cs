// Stand-in for the Elvavex framework's schema management: creates a content type's table and runs
// the upgrades and scripts that modules register, recording each schema's version per repository.
using Elvavex.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Contents
{
    public interface IVersionUpgrade
    {
        int FromVersion { get; }
        int ToVersion { get; }
        void Upgrade(Schema schema, SchemaDbInfo dbInfo, IDatabaseHelper helper);
    }

    public class SqlScriptItem
    {
        public string Name { get; set; } = "";
        public bool CheckIfObjectExits { get; set; }
        public bool ForCreate { get; set; }
        public bool ForUpdate { get; set; }
        public int Order { get; set; }
        /// <summary>The SQL; {0} is the repository name.</summary>
        public string Sql { get; set; } = "";
    }

    public class SchemaColumn
    {
        public string Name { get; set; } = "";
        public Type Type { get; set; } = typeof(string);
    }

    public class Schema
    {
        public string Name { get; set; } = "";
        public string RepositoryName { get; set; } = "";
        public List<SchemaColumn> AllColumns { get; set; } = new();
    }

    /// <summary>What the database holds for a schema: its recorded version.</summary>
    public class SchemaDbInfo
    {
        public int Version { get; set; }
    }

    public interface IDatabaseHelper
    {
        void AddSchemaUpgrade(string schemaName, IVersionUpgrade upgrade);
        void AddScriptItem(string schemaName, SqlScriptItem item);
        string GetSqlType(SchemaColumn column);
    }

    public class DatabaseHelper : IDatabaseHelper
    {
        readonly List<(string Schema, IVersionUpgrade Upgrade)> upgrades = new();
        readonly List<(string Schema, SqlScriptItem Item)> scripts = new();

        public void AddSchemaUpgrade(string schemaName, IVersionUpgrade upgrade) => upgrades.Add((schemaName, upgrade));

        public void AddScriptItem(string schemaName, SqlScriptItem item) => scripts.Add((schemaName, item));

        public string GetSqlType(SchemaColumn column)
        {
            var type = Nullable.GetUnderlyingType(column.Type) ?? column.Type;
            if (type == typeof(string)) return "TEXT COLLATE NOCASE";
            if (type == typeof(bool) || type == typeof(int) || type == typeof(long) || type.IsEnum) return "INTEGER";
            if (type == typeof(double) || type == typeof(float)) return "REAL";
            return "TEXT";
        }

        /// <summary>
        /// Creates T's table when it is missing; when its recorded version (none recorded = 0) is lower
        /// than T's, runs the registered upgrades in order, then the update scripts. A failing upgrade
        /// or script is logged, not thrown.
        /// </summary>
        public void CheckSchema<T>(string repository) where T : ContentBase
        {
            using var ctx = RepositoryDbContext.Create(repository);
            var entity = ctx.Model.FindEntityType(typeof(T))!.GetRootType();
            var attribute = SchemaAttribute.Of(typeof(T))!;
            var schema = new Schema
            {
                Name = attribute.Name,
                RepositoryName = repository,
                AllColumns = entity.GetDerivedTypesInclusive().SelectMany(t => t.GetDeclaredProperties())
                    .Select(p => new SchemaColumn { Name = p.Name, Type = p.ClrType }).ToList(),
            };
            var table = ctx.TableName(typeof(T));
            ctx.ExecSql(["CREATE TABLE IF NOT EXISTS [__SchemaVersions] ([Name] TEXT COLLATE NOCASE PRIMARY KEY, [Version] INTEGER NOT NULL)"]);
            var exists = ctx.QueryScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @table", ("@table", table));
            var recorded = ctx.QueryScalar("SELECT [Version] FROM [__SchemaVersions] WHERE [Name] = @table", ("@table", table));
            var version = recorded == null ? 0 : Convert.ToInt32(recorded);

            if (Convert.ToInt32(exists) == 0)
            {
                var columns = schema.AllColumns.Select(c => c.Name == nameof(ContentBase.UUID)
                    ? $"[{c.Name}] TEXT COLLATE NOCASE NOT NULL PRIMARY KEY"
                    : $"[{c.Name}] {GetSqlType(c)}");
                ctx.ExecSql([$"CREATE TABLE [{table}] ({string.Join(", ", columns)})"]);
                runScripts(ctx, schema.Name, repository, it => it.ForCreate);
            }
            else if (version < attribute.Version)
            {
                foreach (var upgrade in upgrades.Where(u => u.Schema == schema.Name && u.Upgrade.FromVersion >= version && u.Upgrade.ToVersion <= attribute.Version)
                                                 .OrderBy(u => u.Upgrade.FromVersion))
                    tryRun(() => upgrade.Upgrade.Upgrade(schema, new SchemaDbInfo { Version = version }, this));
                runScripts(ctx, schema.Name, repository, it => it.ForUpdate);
            }
            else return;
            ctx.ExecSql(["INSERT OR REPLACE INTO [__SchemaVersions] ([Name], [Version]) VALUES (@table, @version)"], ("@table", table), ("@version", attribute.Version));
        }

        void runScripts(RepositoryDbContext ctx, string schemaName, string repository, Func<SqlScriptItem, bool> when)
        {
            foreach (var (_, item) in scripts.Where(s => s.Schema == schemaName && when(s.Item)).OrderBy(s => s.Item.Order))
                tryRun(() => ctx.ExecSql([string.Format(item.Sql, repository)]));
        }

        static void tryRun(Action action)
        {
            try { action(); }
            catch (Exception ex) { LogHelper.LogException<DatabaseHelper>(ex); }
        }
    }

    public class SchemaResourceOptions
    {
        /// <summary>Assemblies and resource-name prefixes under which modules keep their schema resources.</summary>
        public List<(System.Reflection.Assembly Assembly, string Prefix)> Resources { get; } = new();

        public void Add(System.Reflection.Assembly assembly, string prefix) => Resources.Add((assembly, prefix));
    }

    /// <summary>A module's schema check; the host runs Configure(repository) for each at start.</summary>
    public interface ISchemaConfigureService
    {
        void Configure(string repository);
    }

    public class SchemaConfigureService(DatabaseHelper helper, Action<DatabaseHelper, string> configure) : ISchemaConfigureService
    {
        public static ISchemaConfigureService Create(IServiceProvider provider, Action<DatabaseHelper, string> configure)
            => new SchemaConfigureService((DatabaseHelper)provider.GetRequiredService<IDatabaseHelper>(), configure);

        public void Configure(string repository) => configure(helper, repository);
    }
}
