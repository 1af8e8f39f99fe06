// Stand-in for the Elvavex framework's helpers (Elvavex.Helpers).
using Elvavex.Contents;
using Elvavex.Persistency;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Elvavex.Helpers
{
    public static class LogHelper
    {
        public static void LogException<T>(Exception ex)
        {
            var logger = Core.Environment.GetService<ILogger<T>>();
            if (logger != null) logger.LogError(ex, "{Message}", ex.Message);
            else Console.Error.WriteLine($"{typeof(T).Name}: {ex}");
        }
    }

    public static class SqlHelpers
    {
        /// <summary>Runs each statement on the repository's database, in order.</summary>
        public static void ExecRepositorySql(string repository, string[] sql)
        {
            using var ctx = RepositoryDbContext.Create(repository);
            ctx.ExecSql(sql);
        }
    }

    public static class ReflectionHelper
    {
        /// <summary>Calls the parameterless generic method methodName of type, closed over typeArgs.</summary>
        public static object? InvokeGeneric(Type type, object instance, Type[] typeArgs, string methodName)
            => type.GetMethods().First(m => m.Name == methodName && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                   .MakeGenericMethod(typeArgs).Invoke(instance, null);
    }

    public static class ElvavexExtensions
    {
        public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);

        public static void SetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value) => dictionary[key] = value;

        public static T AsyncResult<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        /// <summary>The stored copy of item (found by its key), else null, or item itself with orDummy.</summary>
        public static T? AsActual<T>(this T item, bool orDummy = false) where T : class
            => Core.Environment.Provider!.GetRequiredService<IPersistableService<T>>().Get(item) ?? (orDummy ? item : null);

        public static T AsActualOrDummy<T>(this T item) where T : class => item.AsActual(true)!;
    }
}
