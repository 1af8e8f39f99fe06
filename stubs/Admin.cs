// Stand-in for the Elvavex framework's admin: the host's admin menu and router extensions, and
// what the list page of a content type is given.
using System.Reflection;
using Elvavex.Web.Models.SideBar;

namespace Elvavex.BlazorAdmin
{
    public static class AdminPageService
    {
        /// <summary>Assemblies whose routed pages the host's router adds.</summary>
        public static List<Assembly> AditionalRouterAssemblies { get; } = new();
    }

    public class SideBarItemService(int order, SidebarItem item)
    {
        public int Order { get; } = order;
        public SidebarItem Item { get; } = item;
    }

    public static class SidebarService
    {
        /// <summary>The entries of the host's admin menu.</summary>
        public static List<SideBarItemService> ItemServices { get; } = new();
    }
}

namespace Elvavex.Web.Models.SideBar
{
    public class SidebarItem
    {
        public string To { get; set; } = "";
        public string Text { get; set; } = "";
        public object? Icon { get; set; }
    }
}

namespace Elvavex.BlazorAdmin.Components.Admin
{
    using Microsoft.AspNetCore.Components;
    using System.Linq.Expressions;

    public class PageAdminOptions
    {
        public string RepositoryName { get; set; } = "base";
    }

    /// <summary>What a list page's Columns fragment calls to add its columns.</summary>
    public interface IPersistableListPage
    {
        /// <summary>A column whose value opens the item in the editor.</summary>
        RenderFragment? LinkColumn(Expression<Func<object, object?>> field, string title);
        /// <summary>The editable's fields that have a grid place, in grid order.</summary>
        RenderFragment? EditableListFields();
        RenderFragment? Column(Expression<Func<object, object?>>? field, string title, RenderFragment<object>? template = null);
        /// <summary>Asks with the editable's delete text, then deletes the item.</summary>
        Task DeleteItem<TItem>(TItem item);
    }

    /// <summary>What a column's template gets for its row.</summary>
    public interface IColumnTemplateModel
    {
        T GetItem<T>();
    }

    public record ColumnTemplateModel(object Item) : IColumnTemplateModel
    {
        public T GetItem<T>() => (T)Item;
    }
}

namespace Elvavex.Web.Services
{
    using Elvavex.BlazorAdmin.Components.Admin;

    public class DevGridService
    {
        public PageAdminOptions CreateOptions<T>() => new();
    }
}

namespace Elvavex.Services
{
    /// <summary>The framework's repositories; the stand-in keeps each in its own database file (RepositoryDbContext).</summary>
    public class RepositoryService { }
}
