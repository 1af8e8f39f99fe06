/*
 * Drives the membership admin page through bUnit: it clicks links, buttons and dialog buttons by
 * their text or CSS class, then checks both the rendered table and the stored members through
 * this.Membership(). The helpers share the modal and list fields, which open sets by rendering
 * ModalHost before MembershipUsers, so the dialogs the list opens have a host to show in. Every
 * test in the first class calls open before using any other helper. A second class repeats one
 * check with the services set up for a member type defined by the host.
 */
using Bunit;
using Elvavex.BlazorAdmin;
using Elvavex.BlazorAdmin.Components.Admin;
using Elvavex.Contents;
using Elvavex.Membership.Components;
using Elvavex.Membership.Models;
using Elvavex.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Membership.Tests;

public class AdminTests : ComponentTest
{
    /// <summary>
    /// Set by open, which each test in this class calls before any helper below reads these fields.
    /// </summary>
    IRenderedComponent<ModalHost> modal;
    IRenderedComponent<MembershipUsers> list;

    /// <summary>
    /// Gives the text of one zero-based column for every body row, in row order. The header check
    /// fixes the columns as user name 0, name 1, Phone 2, blocked 3 and actions 4, and the column
    /// numbers used later rely on that order.
    /// </summary>
    string[] cells(int column) => list.FindAll("tbody tr").Select(tr => tr.Children[column].TextContent).ToArray();

    /// <summary>
    /// Single throws when no button, or more than one, carries exactly this text, so the text must
    /// be unique on the list page at that moment.
    /// </summary>
    Task click(string text) => list.FindAll("button").Single(b => b.TextContent == text).ClickAsync(new());

    /// <summary>
    /// Clicks the last matching dialog button. When an error dialog opens over a dialog that is
    /// still open, as in the password test, the last match belongs to the newer dialog.
    /// </summary>
    Task answer(string button) => modal.FindAll(".modal-btn-" + button).Last().ClickAsync(new());

    /// <summary>
    /// Passing null only shows the list. A user name also clicks that member's edit link, and that
    /// link must be the only one with this text.
    /// </summary>
    async Task open(string userName)
    {
        modal = Render<ModalHost>();
        list = Render<MembershipUsers>();
        if (userName != null) await list.FindAll("a.edit-link").Single(a => a.TextContent == userName).ClickAsync(new());
    }

    /// <summary>
    /// Raises change, not input, on the editor field and passes the value as given. A text value
    /// such as "2" is expected to be stored as a number where the field is numeric.
    /// </summary>
    Task fill(string field, object value) => list.Find($".content-editor input[name={field}]").ChangeAsync(new() { Value = value });

    [Fact]
    public async Task MenuOpensTheListOfMembersWhoseDeleteAsksFirst()
    {
        // Checks what the admin menu and router read from their registrations; this holds before
        // anything is rendered.
        Assert.Contains(SidebarService.ItemServices, s => s.Item.Text == "Uživatelé webu" && s.Item.To == "/admin/membership-users");
        Assert.Contains(typeof(MembershipUsers).Assembly, AdminPageService.AditionalRouterAssemblies);
        await this.RegisterAsync("jan@example.com");
        await this.RegisterAsync("petr@example.com");
        await open(null);

        Assert.Equal(["Uživatelské jméno", "Jméno", "Phone", "Blokován", "Akce"], list.FindAll("th").Select(th => th.TextContent));
        Assert.Equal(["jan@example.com", "petr@example.com"], cells(0));

        // The first button in the second row deletes petr, and it only asks for confirmation. The
        // row and the stored member disappear only after yes is chosen.
        await list.FindAll("tbody tr")[1].QuerySelector("button")!.ClickAsync(new());
        Assert.Equal("Opravdu chcete odstranit uživatele '' (petr@example.com) ?", modal.Find(".modal-text").TextContent);
        await answer("yes");
        Assert.Equal(["jan@example.com"], cells(0));
        Assert.Null(this.Membership().GetUser("petr@example.com"));
    }

    [Fact]
    public async Task EditorCreatesMembersThroughRegistrationWithAUserNameOfTheirOwn()
    {
        this.Configure(cfg => cfg.UsernameAsEmail = false);
        await open(null);
        await click("Nový");
        Assert.Equal("", list.Find("input[name=UserName]").GetAttribute("value"));

        await click("Uložit");
        // Saving the empty form reports both required fields at once, in field order. Once the
        // user name is filled, a bad e-mail is the only error left.
        Assert.Equal(["Uživatelské jméno musí být zadáno", "E-mail musí být zadán"], list.FindAll(".error-info").Select(e => e.TextContent));
        await fill("UserName", "jan");
        await fill("Email", "spatny");
        await click("Uložit");
        Assert.Equal("Neplatný e-mail", list.Find(".error-info").TextContent);
        await fill("Email", "jan@example.com");
        await click("Uložit");

        Assert.Equal("jan@example.com", this.Membership().GetUser("jan").Email);
        Assert.Equal(["jan"], cells(0));
        // For an existing member the editor shows the user name as plain text and gives no input
        // for it.
        await list.Find("a.edit-link").ClickAsync(new());
        Assert.Equal("jan", list.Find("[data-field=UserName]").TextContent);
        Assert.Empty(list.FindAll("input[name=UserName]"));
    }

    [Fact]
    public async Task EditorSavesTheChangedFields()
    {
        await this.RegisterAsync("jan@example.com");
        await open("jan@example.com");

        await fill("FirstName", "Jan");
        await fill("Surname", "Novák");
        await fill("Phone", "123456");
        // The failed-access count is typed as text and is expected back as the integer 2.
        await fill("AccessFailedCount", "2");
        await click("Uložit");

        var jan = this.Membership().GetUser("jan@example.com");
        Assert.Equal(("Jan", "Novák", "123456", 2), (jan.FirstName, jan.Surname, jan.Phone, jan.AccessFailedCount));
        // Column 2 is Phone, following the header order.
        Assert.Equal(["123456"], cells(2));
    }

    [Fact]
    public async Task SetPasswordKeepsItsDialogOpenUntilThePasswordKeepsTheRules()
    {
        await this.RegisterAsync("jan@example.com");
        await open("jan@example.com");
        await click("Nastavit heslo");
        // The set-password dialog is expected to mask its input.
        Assert.Equal("password", modal.Find(".modal-input").GetAttribute("type"));

        await modal.Find(".modal-input").InputAsync(new() { Value = "abc" });
        // A too-short password shows an error dialog after the input dialog, which stays open.
        // ModalService keeps an input dialog open after OK only when ShowExceptionAsync ran during
        // its handler. The first OK below closes the error; the second closes the input once the
        // password passes.
        await answer("ok");
        Assert.Contains("PasswordTooShort", modal.FindAll(".modal-text").Last().TextContent);
        await answer("ok");
        await modal.Find(".modal-input").InputAsync(new() { Value = "Novy123" });
        await answer("ok");

        // No dialog is left open, and the new password signs in.
        Assert.Empty(modal.FindAll(".modal-dialog"));
        Assert.True(await this.Membership().CheckLoginAsync("jan@example.com", "Novy123", "base"));
    }

    [Fact]
    public async Task BlockAndUnblockChangeWhetherTheMemberSignsIn()
    {
        await this.RegisterAsync("jan@example.com");
        await open("jan@example.com");

        // Blocking asks for confirmation, then shows a message. That message is closed with ok
        // before the unblock button is clicked.
        await click("Zablokovat uživatele");
        await answer("yes");
        Assert.Equal("Uživatel jan@example.com zablokován.", modal.Find(".modal-text").TextContent);
        // Abc123 is the password the registered member signs in with, as the check after
        // unblocking shows.
        Assert.False(await this.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));
        Assert.Equal(["True"], cells(3));

        await answer("ok");
        await click("Odblokovat uživatele");
        await answer("yes");
        Assert.True(await this.Membership().CheckLoginAsync("jan@example.com", "Abc123", "base"));
        Assert.Equal(["False"], cells(3));
    }
}

/// <summary>
/// A member type of the host's own with one extra field. It is used to check that the admin list
/// and the storage follow whichever member type is registered.
/// </summary>
public class HostMember : MembershipUser
{
    public string Company { get; set; }
}

/// <summary>
/// Both registrations are transient, so each resolution of MembershipUser or ContentBase gives a
/// new HostMember.
/// </summary>
public class HostMemberAdminTests() : ComponentTest(services =>
{
    services.AddTransient<MembershipUser, HostMember>();
    services.AddTransient<ContentBase, HostMember>();
})
{
    [Fact]
    public async Task TheListIsBuiltForTheHostsMemberType()
    {
        await this.Membership().RegisterUser(new HostMember { UserName = "jan@example.com", Email = "jan@example.com", Company = "Firma" });

        // FindComponent throws unless the list page inside MembershipUsers was built for
        // HostMember.
        var list = Render<MembershipUsers>().FindComponent<ContentPersistableListPage<HostMember>>();

        Assert.Equal("jan@example.com", list.Find("a.edit-link").TextContent);
        // Reading the member back as a HostMember with its Company shows that the extra field is
        // stored, not only rendered.
        Assert.Equal("Firma", ((HostMember)this.Membership().GetUser("jan@example.com")).Company);
    }
}
