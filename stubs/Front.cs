// Stand-in for the Elvavex framework's site front: labels and HTML blocks per site (kept in memory),
// sites and pages, URL helpers and the base of the front components.
using System.Collections.Concurrent;
using System.Net.Mail;
using Elvavex.Sites;
using Elvavex.Web.Services;
using Elvavex.Web.Services.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;

namespace Elvavex.Sites
{
    /// <summary>A site of the host. The stand-in's host serves every named site, so AsActual() is the site itself.</summary>
    public class Site(string name)
    {
        public string FullName { get; } = name;

        public Site AsActual() => this;
    }
}

namespace Elvavex.Web.Models
{
    /// <summary>A page of a site at a URL. The stand-in's host serves every page, so AsActual() is the page itself.</summary>
    public class Page(Site? site, string url)
    {
        public Site? Site { get; } = site;
        public string Url { get; } = url;

        public Page AsActual() => this;
    }

    public class EmailValidation
    {
        public Task<bool> Validate(object? context, object? value)
            => Task.FromResult(value is string s && MailAddress.TryCreate(s, out var address) && address.Address == s);
    }
}

namespace Elvavex.Web.Helpers
{
    using Elvavex.Web.Models;

    public static class PageHelper
    {
        /// <summary>The page's address: an absolute URL as it is, anything else from the site's root.</summary>
        public static string GetPageUrl(Page? page, Site? site)
        {
            if (page == null) return "/";
            return Uri.IsWellFormedUriString(page.Url, UriKind.Absolute) ? page.Url : "/" + page.Url.TrimStart('/');
        }
    }

    public static class ComponentHelper
    {
        /// <summary>The text as it is, for an attribute of the component's markup (null gives "").</summary>
        public static string HtmlRaw(this ComponentBase component, string? text) => text ?? "";
    }

    public static class UrlHelper
    {
        /// <summary>Adds args' properties to url's query, replacing arguments of the same name.</summary>
        public static string ChangeUrl(string url, object? args = null)
        {
            var q = url.IndexOf('?');
            var query = QueryHelpers.ParseQuery(q < 0 ? "" : url[q..]).ToDictionary(it => it.Key, it => (string?)it.Value.ToString());
            foreach (var p in args?.GetType().GetProperties() ?? [])
                query[p.Name] = Convert.ToString(p.GetValue(args));
            return QueryHelpers.AddQueryString(q < 0 ? url : url[..q], query);
        }
    }
}

namespace Elvavex.Web.Services
{
    public class FrontHtmlService
    {
        readonly ConcurrentDictionary<(string Site, string Code), string> labels = new();
        readonly ConcurrentDictionary<(string Site, string Name), string> blocks = new();

        /// <summary>Gives the site's label its default text unless it has one.</summary>
        public void CheckLabel(string site, string code, string defaultText) => labels.TryAdd((site, code), defaultText);

        public MarkupString GetLabel(string site, string code) => new(labels.TryGetValue((site, code), out var text) ? text : code);

        public void CheckHtmlBlock(string site, string name, string defaultHtml) => blocks.TryAdd((site, name), defaultHtml);

        public MarkupString GetHtmlBlock(string site, string name) => new(blocks.TryGetValue((site, name), out var html) ? html : "");
    }

    public class EditableService(FrontHtmlService frontHtmlService)
    {
        /// <summary>The site's label text for key, given defaultText when it has none.</summary>
        public string LabelValue(string key, string defaultText, string site)
        {
            frontHtmlService.CheckLabel(site, key, defaultText);
            return frontHtmlService.GetLabel(site, key).Value;
        }
    }
}

namespace Elvavex.Web.Components
{
    /// <summary>Base of the site's front components. The stand-in's host has one site, "base".</summary>
    public abstract class FrontComponentBase : ComponentBase
    {
        [Inject] protected DefaultStateManager stateManager { get; set; } = null!;
        [Inject] protected IModalService modalService { get; set; } = null!;
        [Inject] protected EditableService editableService { get; set; } = null!;
        [Inject] protected NavigationManager navigationManager { get; set; } = null!;
        [Inject] protected FrontHtmlService frontHtmlService { get; set; } = null!;

        protected Site site { get; set; } = new("base");

        int renderLocks;

        /// <summary>True once the component is interactive and no withoutRender() scope is open.</summary>
        protected bool allowRender => renderLocks == 0 && RendererInfo.IsInteractive;

        /// <summary>Suppresses rendering until the returned scope is disposed.</summary>
        protected IDisposable withoutRender()
        {
            renderLocks++;
            return new RenderLock(() => renderLocks--);
        }

        protected override bool ShouldRender() => renderLocks == 0;

        /// <summary>The site's label whose code and default text is text.</summary>
        protected MarkupString RawLabelString(string text)
        {
            frontHtmlService.CheckLabel(site.FullName, text, text);
            return frontHtmlService.GetLabel(site.FullName, text);
        }

        sealed class RenderLock(Action release) : IDisposable
        {
            public void Dispose() => release();
        }
    }
}
