/*
 * A Blazor login component for one site, whose name falls back to "base" whenever SiteName is
 * null. On initialization it loads the currently logged user, registers the login labels with
 * Czech default texts, and builds the forgot-password link. doLogin validates the form and checks
 * the credentials through the membership service. On success it asks the browser to submit the
 * form named "loginForm"; on failure or error it stores a localized message and re-renders.
 */
using Blazorise;
using System;
using System.Threading.Tasks;
using Elvavex.Helpers;
using Elvavex.Web.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Elvavex.Membership.Components
{
    public partial class MembershipLogin : ComponentBase
    {
        /// <summary>
        /// doLogin calls ValidateAll on this, so it must be assigned before any login attempt or a
        /// NullReferenceException follows.
        /// </summary>
        private Validations validations;
        /// <summary>
        /// Read once in OnInitialized; nothing in this class refreshes it after a successful login.
        /// </summary>
        private Models.MembershipUser user;
        private MarkupString forgotPasswordUrl;
        private Sites.Site site;

        [Parameter]
        public string SuccessRedirectUrl { get; set; }

        [Parameter]
        public string LogoutRedirectUrl { get; set; }

        [Parameter]
        public string SiteName { get; set; }

        [Parameter]
        public bool UseControllerPost { get; set; }

        [Inject]
        private IJSRuntime jsRuntime { get; set; } = null!;

        [Inject]
        private Services.MembershipService membershipService { get; set; } = null;

        [Inject]
        private NavigationManager navManager { get; set; } = null!;

        [Inject]
        private Web.Services.FrontHtmlService frontHtmlService { get; set; } = null!;

        /// <summary>
        /// Null means no message is shown; each validated attempt clears it first.
        /// </summary>
        private string error = null;
        private LoginModel model = new LoginModel();

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // zalozeni stranek weby
            site = new Sites.Site(SiteName ?? "base").AsActual();

            // teky zkontrolujeme jestli uzivatel je prihlasen
            user = membershipService.GetLoggedUser(SiteName ?? "base");

            // zkontrolujeme ze máme vytvořené záložky a buď je preložíme nebo je tu založíme
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLogin.LoggedAs", "Jste přihlášen jako: ");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLogin.Logout", "Odhlásit");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLogin.UserName", "Uživatelské jméno");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLogin.Login", "Přihlásit");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLogin.Password", "Heslo");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLogin.LostPassword", "Zapomenuté heslo?");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLogin.LoginError", "Nebylo možné Vás přihlásit.");

            // link na zapomenute heslo
            var lostPassPage = new Web.Models.Page(this.site, "membership/forgotpassword").AsActual();
            // The cast marks the URL as markup, so Blazor renders it without HTML-encoding.
            forgotPasswordUrl = (MarkupString)PageHelper.GetPageUrl(lostPassPage, site);
        }

        /// <summary>
        /// Uses the same site fallback as OnInitialized, so the labels registered there are found
        /// here.
        /// </summary>
        private MarkupString label(string code) => frontHtmlService.GetLabel(SiteName ?? "base", code);

        protected async Task doLogin()
        {
            if (validations.ValidateAll())
            {
                this.error = null;
                try
                {
                    // The service only reports whether the credentials match; the actual sign-in
                    // post happens through the form submit below.
                    var logged = await membershipService.CheckLoginAsync(model.UserName, model.Password, SiteName ?? "base");

                    if (!logged)
                        this.error = label("MemberLogin.LoginError").ToString();
                    else
                    {
                        // Runs only after a successful check and hands the form named "loginForm"
                        // to a JavaScript helper to submit.
                        await jsRuntime.InvokeVoidAsync("webTools.submitForm", "loginForm");
                    }
                }
                catch (TaskCanceledException)
                {
                    /* není potřeba zalogovat tady */ 
                }
                catch (Exception ex)
                {
                    LogHelper.LogException<MembershipLogin>(ex);
                    // Any other failure is shown to the user as the same generic login error.
                    this.error = label("MemberLogin.LoginError").ToString();
                }

                // Re-renders through the dispatcher even after a cancellation, so error changes
                // appear.
                await InvokeAsync(StateHasChanged);
            }
        }

        public class LoginModel
        {
            public string UserName { get; set; }

            public string Password { get; set; }
        }
    }
}
