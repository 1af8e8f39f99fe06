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

/// <summary>
/// Admin page listing member accounts; when the registered MembershipUser service resolves to a
/// subclass, the grid is built for that subclass instead.
/// </summary>
[Route("/admin/membership-users")]
public class MembershipUsers : ComponentBase
{
    [Inject] DevGridService? devGridService { get; set; } = null;
    [Inject] RepositoryService? repositoryService { get; set; } = null;
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "admin-membership-users");
        __builder.AddContent(2, renderComponent());
        __builder.CloseElement();
    }
    protected virtual RenderFragment renderComponent()
    {
        {
            var user = Core.Environment.GetService<MembershipUser>();
            // A missing service or the base type itself falls back to the statically typed grid.
            if (user == null || user.GetType() == typeof(MembershipUser))
                return defaultRender();
            var userType = user.GetType();
            // CreateOptions is generic, so it is called by reflection with the runtime user type
            // as the type argument.
            object? options = ReflectionHelper.InvokeGeneric(typeof(DevGridService), devGridService!, [userType], nameof(devGridService.CreateOptions));
            return builder =>
            {
                builder.AddMarkupContent(0, "<h3>Uživatelé webu</h3>");
                // The list page type is closed over the runtime user type so its columns and
                // persistence match the extended account.
                builder.OpenComponent(1, typeof(ContentPersistableListPage<>).MakeGenericType(userType));
                builder.AddAttribute(2, "PageAdminOptions", options);
                builder.AddAttribute(3, "Columns", 
                    (RenderFragment<Elvavex.BlazorAdmin.Components.Admin.IPersistableListPage>)((page) => renderColumns(page)));
                builder.CloseComponent();
            };
        }
    }
    protected virtual RenderFragment defaultRender() => __builder2 =>
    {
        __builder2.AddMarkupContent(3, "\r\n\r\n");
        __builder2.AddMarkupContent(4, "<h3>Uživatelé webu</h3>\r\n\r\n");
        __builder2.OpenComponent<Elvavex.BlazorAdmin.Components.Admin.ContentPersistableListPage<Elvavex.Membership.Models.MembershipUser>>(5);
        __builder2.AddComponentParameter(6, "PageAdminOptions", 
           devGridService!.CreateOptions<MembershipUser>()
        );
        __builder2.AddAttribute(7, "Columns", 
                           (RenderFragment<Elvavex.BlazorAdmin.Components.Admin.IPersistableListPage>)((page) => __builder3 =>
            {
        __builder3.AddContent(8, 
                  renderColumns(page)
        );
        }
        )
        );
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(9, "\r\n\r\n");
    };
    protected virtual RenderFragment renderColumns(Elvavex.BlazorAdmin.Components.Admin.IPersistableListPage page) => __builder2 =>
    {
        __builder2.AddMarkupContent(10, "\r\n");
        // The cast assumes every row item derives from MembershipUser, which holds for both the
        // base and extended grids.
        __builder2.AddContent(11, 
  page.LinkColumn(it=>((MembershipUser)it).UUID,"Uživatelské jméno")
        );
        __builder2.AddMarkupContent(12, "\r\n        ");
        __builder2.AddContent(13, 
  page.EditableListFields()
        );
        __builder2.AddMarkupContent(14, "\r\n        ");
        __builder2.AddContent(15, 
  page.Column((Expression<Func<object,object?>>?)null,"Akce",actionColumn(page))
        );
        __builder2.AddMarkupContent(16, "\r\n");
    };
    protected virtual RenderFragment<object> actionColumn(Elvavex.BlazorAdmin.Components.Admin.IPersistableListPage page) => (item) =>
    {
        // Each row's item is unwrapped once here so the delete callback captures that row's user.
        MembershipUser user = ((IColumnTemplateModel)item).GetItem<MembershipUser>();
        return __builder2 =>
        {
            __builder2.OpenComponent<Blazorise.Button>(17);
            __builder2.AddComponentParameter(18, "Clicked", 
                      EventCallback.Factory.Create(this, () => page.DeleteItem<MembershipUser>(user))
            );
            __builder2.AddComponentParameter(19, "Color", 
                             Color.Danger
            );
            __builder2.AddComponentParameter(20, "Class", "p-1 ml-1");
            __builder2.AddComponentParameter(21, "title", "Smazat uživatele");
            __builder2.AddAttribute(22, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<Blazorise.Icon>(23);
                __builder3.AddComponentParameter(24, "Name", 
                             IconName.Trash
                );
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        };
    };
}
