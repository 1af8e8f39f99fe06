/*
 * Signs a membership user in through ASP.NET Core Identity, extending the shared auth service by
 * tagging the session with the default module's membership claim. The password is checked first,
 * and the sign-in cookie is issued only when that check succeeds.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Elvavex.Membership.Models;
using Elvavex.Web.Authentication;
using Elvavex.Web.Services.State;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;

namespace Elvavex.Membership.Services
{
    /// <summary>
    /// Služba pro autorizaci a autentifikaci modulu
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MembershipAuthService<T> : ElvavexAuthService<T>, IMembershipAuthService where T : MembershipUser, new()
    {
        public MembershipAuthService(
            SignInManager<T> signManager,
            UserManager<T> userManager,
            AuthenticationStateProvider authProvider,
            IHttpContextAccessor contextAccessor
            ) : base(signManager, userManager, authProvider, contextAccessor)
        {
            this.signManager = signManager;
            this.userManager = userManager;
            this.authProvider = authProvider;
            this.contextAccessor = contextAccessor;
        }
        SignInManager<T> signManager;
        UserManager<T> userManager;
        AuthenticationStateProvider authProvider;
        IHttpContextAccessor contextAccessor;


        /// <summary>
        /// lockoutOnFailure is false, so a wrong password does not count toward lockout, but the
        /// check still fails for a locked-out account or one without a confirmed e-mail. On success
        /// the sign-in is persistent, and the password-check result is returned either way.
        /// </summary>
        protected override async Task<SignInResult> signInAsync(T user, string userName, string password)
        {
            var r = await signManager.CheckPasswordSignInAsync(user, password, false);
            if (r.Succeeded)
                await signManager.SignInWithClaimsAsync(user, true, new Claim[]
                    {
                        new Claim(DefaultStateManager.MembershipClaimType, MembershipService.DefaultModuleKey)
                    });
            return r;

        }
    }
}
