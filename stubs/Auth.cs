// Stand-in for the Elvavex framework's sign-in: ASP.NET Core Identity's cookies, the current user
// taken from HttpContext.User.
using System.Security.Claims;
using Elvavex.Web.Models;
using Elvavex.Web.Services.State;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;

namespace Elvavex.Web.Authentication
{
    public class ElvavexAuthService<T> where T : class
    {
        readonly SignInManager<T> signInManager;
        readonly UserManager<T> userManager;
        readonly IHttpContextAccessor contextAccessor;

        public ElvavexAuthService(SignInManager<T> signInManager, UserManager<T> userManager,
            AuthenticationStateProvider authProvider, IHttpContextAccessor contextAccessor)
        {
            this.signInManager = signInManager;
            this.userManager = userManager;
            this.contextAccessor = contextAccessor;
        }

        ClaimsPrincipal? user => contextAccessor.HttpContext?.User;

        public bool IsLogged() => user?.Identity?.IsAuthenticated == true;

        public bool IsAdmin() => user?.IsInRole("Admin") == true;

        public string? LoggedUsername() => IsLogged() ? user!.Identity!.Name : null;

        /// <summary>True when the signed-in user signed in as a member (carries the membership claim).</summary>
        public bool IsMemberLogged() => user?.HasClaim(c => c.Type == DefaultStateManager.MembershipClaimType) == true;

        public async Task<bool> LoginAsync(string userName, string password)
        {
            var found = string.IsNullOrEmpty(userName) ? null : await userManager.FindByNameAsync(userName);
            return found != null && (await signInAsync(found, userName, password)).Succeeded;
        }

        protected virtual Task<SignInResult> signInAsync(T user, string userName, string password)
            => signInManager.PasswordSignInAsync(user, password, true, false);

        public Task LogoutAsync() => signInManager.SignOutAsync();
    }
}

namespace Elvavex.Web.Services.Membership
{
    public interface IMembershipService
    {
        IUser? GetLoggedUser(string siteName, string? modulekey);
    }
}

namespace Elvavex.Web.Models
{
    /// <summary>A site's user, as the framework sees it.</summary>
    public interface IUser { }
}

namespace Elvavex.Web.Services.State
{
    using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

    /// <summary>The visitor's state: values kept in the browser's session storage, protected.</summary>
    public class DefaultStateManager(ProtectedSessionStorage storage)
    {
        /// <summary>The claim that marks a member's sign-in; its value is the module key.</summary>
        public const string MembershipClaimType = "Elvavex.Membership";

        /// <summary>The stored value, or defaultValue when there is none or the browser can't be reached yet (prerendering).</summary>
        public async Task<T> GetSessionAsync<T>(string key, T defaultValue)
        {
            try
            {
                var result = await storage.GetAsync<T>(key);
                return result.Success ? result.Value! : defaultValue;
            }
            catch (InvalidOperationException)
            {
                return defaultValue;
            }
        }

        public Task SetSessionAsync<T>(string key, T value) => storage.SetAsync(key, value!).AsTask();
    }
}
