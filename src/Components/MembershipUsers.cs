/*
 * Admin page that lists membership users in a generic list page with a link column, editable
 * fields and a delete-button column per row. renderComponent asks the environment for the
 * registered MembershipUser service: if there is none, or it is exactly the base type,
 * defaultRender builds a statically typed list of MembershipUser. Otherwise the list page and its
 * grid options are built by reflection for the runtime subtype. Both paths share renderColumns,
 * which uses actionColumn to render each row's delete button.
 */
using Blazorise;
using Elvavex.BlazorAdmin.Components.Admin;
using Elvavex.Helpers;
using Elvavex.Membership.Models;
using Elvavex.Services;
using Elvavex.Web.Components;
using Elvavex.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq.Expressions;

namespace Elvavex.Membership.Components;

[Route("/admin/membership-users")]
public class MembershipUsers : ComponentBase
{
    [Inject] DevGridService? devGridService { get; set; } = null;
    [Inject] RepositoryService? repositoryService { get; set; } = null;
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "admin-membership-users");
        builder.AddContent(2, renderComponent());
        builder.CloseElement();
    }
    protected virtual RenderFragment renderComponent()
    {
        {
            var user = Core.Environment.GetService<MembershipUser>();
            // A missing service or the plain base type takes the compile-time typed path; only a
            // subclass needs the reflection path below.
            if (user == null || user.GetType() == typeof(MembershipUser))
                return defaultRender();
            var userType = user.GetType();
            // CreateOptions is generic and the user type is known only at run time, so it is
            // invoked through reflection with the runtime type, and the result is held as object.
            object? options = ReflectionHelper.InvokeGeneric(typeof(DevGridService), devGridService!, [userType], nameof(devGridService.CreateOptions));
            return builder =>
            {
                builder.AddMarkupContent(0, "<h3>Uživatelé webu</h3>");
                // If the service returns a subclass such as CustomUser, this opens
                // ContentPersistableListPage<CustomUser>.
                builder.OpenComponent(1, typeof(ContentPersistableListPage<>).MakeGenericType(userType));
                builder.AddAttribute(2, "PageAdminOptions", options);
                // The explicit cast gives the lambda a delegate type, without which it could not
                // be passed as an attribute value.
                builder.AddAttribute(3, "Columns", 
                    (RenderFragment<Elvavex.BlazorAdmin.Components.Admin.IPersistableListPage>)((page) => renderColumns(page)));
                builder.CloseComponent();
            };
        }
    }
    protected virtual RenderFragment defaultRender() => builder =>
    {
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h3>Uživatelé webu</h3>\r\n\r\n");
        builder.OpenComponent<Elvavex.BlazorAdmin.Components.Admin.ContentPersistableListPage<Elvavex.Membership.Models.MembershipUser>>(5);
        builder.AddComponentParameter(6, "PageAdminOptions", 
           devGridService!.CreateOptions<MembershipUser>()
        );
        builder.AddAttribute(7, "Columns", 
                           (RenderFragment<Elvavex.BlazorAdmin.Components.Admin.IPersistableListPage>)((page) => columnsBuilder =>
            {
        columnsBuilder.AddContent(8, 
                  renderColumns(page)
        );
        }
        )
        );
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n\r\n");
    };
    protected virtual RenderFragment renderColumns(Elvavex.BlazorAdmin.Components.Admin.IPersistableListPage page) => builder =>
    {
        builder.AddMarkupContent(10, "\r\n");
        // The item arrives as object and is cast to MembershipUser, which also holds for subclass
        // instances.
        builder.AddContent(11, 
  page.LinkColumn(it=>((MembershipUser)it).UUID,"Uživatelské jméno")
        );
        builder.AddMarkupContent(12, "\r\n        ");
        builder.AddContent(13, 
  page.EditableListFields()
        );
        builder.AddMarkupContent(14, "\r\n        ");
        // The typed null selects the column overload with no bound field, so the column shows only
        // the action template.
        builder.AddContent(15, 
  page.Column((Expression<Func<object,object?>>?)null,"Akce",actionColumn(page))
        );
        builder.AddMarkupContent(16, "\r\n");
    };
    protected virtual RenderFragment<object> actionColumn(Elvavex.BlazorAdmin.Components.Admin.IPersistableListPage page) => (item) =>
    {
        // The row's user is captured here so the click handler deletes that row's item.
        MembershipUser user = ((IColumnTemplateModel)item).GetItem<MembershipUser>();
        return builder =>
        {
            builder.OpenComponent<Blazorise.Button>(17);
            // Passing this as receiver makes the component re-render after the delete handler
            // runs.
            builder.AddComponentParameter(18, "Clicked", 
                      EventCallback.Factory.Create(this, () => page.DeleteItem<MembershipUser>(user))
            );
            builder.AddComponentParameter(19, "Color", 
                             Color.Danger
            );
            builder.AddComponentParameter(20, "Class", "p-1 ml-1");
            builder.AddComponentParameter(21, "title", "Smazat uživatele");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.OpenComponent<Blazorise.Icon>(23);
                buttonBuilder.AddComponentParameter(24, "Name", 
                             IconName.Trash
                );
                buttonBuilder.CloseComponent();
            }
            ));
            builder.CloseComponent();
        };
    };
}
