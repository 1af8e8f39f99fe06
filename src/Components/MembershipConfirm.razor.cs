/*
 * Confirms a member's e-mail from the user name and token passed in as parameters, then shows
 * either a success or a failure HTML block. Initialization passes default texts for both blocks to
 * FrontHtmlService, looks the user up through MembershipService, accepts the token if it verifies
 * as either of two token types, and confirms the e-mail only on success. The render tree reads
 * only the user and tokenValid fields set during initialization, so the success block needs both a
 * found user and a verified token.
 */
using Blazorise;
using Elvavex.BlazorAdmin.Components.Front;
using Elvavex.Membership.Models;
using Elvavex.Membership.Services;
using Elvavex.Web.Helpers;
using Elvavex.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Elvavex.Membership.Components
{
    public partial class MembershipConfirm : ComponentBase
    {
        /// <summary>
        /// Token pro potvrzení e-mailu
        /// </summary>
        [Parameter]
        public string Token { get; set; }

        /// <summary>
        /// Uzivatelske jmeno k potvrzeni
        /// </summary>
        [Parameter]
        public string UserName { get; set; }

        /// <summary>
        /// Název webu
        /// </summary>
        [Parameter]
        public string SiteName { get; set; }

        #region Injected services
        /// <summary>
        /// FrontHtmlService - service pro počištění HTML
        /// </summary>
        [Inject]
        private FrontHtmlService frontHtmlService { get; set; } = null;

        [Inject]
        private MembershipService membershipService { get;set; } = null;

        [Inject]
        private Elvavex.Web.IModalService modalService { get; set; } = null;

        [Inject]
        private NavigationManager navManager { get; set; } = null;
        #endregion

        /// <summary>
        /// Potvrzovaný uživatel
        /// </summary>
        private MembershipUser user;

        /// <summary>
        /// Určuje zda je token ok
        /// </summary>
        bool tokenValid = false;

        /// <summary>
        /// inicializace komponenty
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            // Both calls fall back to site "base" when SiteName is null, and register the same
            // block names that the DevHtmlBlock components below render.
            frontHtmlService.CheckHtmlBlock(SiteName ?? "base", "MemberConfirm.Failed",
                "Nebylo možné potvrdit uživatele. Kontaktujte prosím podporu webu.");
            frontHtmlService.CheckHtmlBlock(SiteName ?? "base", "MemberConfirm.Success",
                "Uživatel byl v pořádku potvrzen. Přihlásit se můžete <a href=\"/prihlasit\">zde.</a>");

            // A null or empty UserName skips the lookup, leaving user null so the failure block
            // renders.
            if (!string.IsNullOrEmpty(UserName))
            {
                user = membershipService.GetUser(UserName, SiteName ?? "base");
                if (user != null)
                {
                    // The token is tried as a password-reset token first; only if that fails is
                    // the same token checked as an e-mail confirmation token, so either type
                    // confirms the e-mail.
                    bool verify = await membershipService.VerifyTokenAsync(user, Token,
                        MembershipTokenType.PasswordResetToken);
                    if (!verify)
                       verify = await membershipService.VerifyTokenAsync(user, Token,
                        MembershipTokenType.EmailConfirmationToken);

                    tokenValid = verify;
                    // ConfirmUserEmail runs only after a successful verification, so a rejected
                    // token leaves the account unchanged.
                    if (tokenValid)
                        await membershipService.ConfirmUserEmail(user);
                }
            }

            // Requests a render after the awaited lookups so the outcome replaces the initial
            // output.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Build View
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "user-confirmation");

            // One failure branch covers an unknown user, a missing UserName and a rejected token
            // alike.
            if (user == null || !tokenValid)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "confirmation-failed");

                builder.OpenComponent<DevHtmlBlock>(4);
                builder.AddComponentParameter(5, "Name", "MemberConfirm.Failed");
                builder.CloseComponent();

                builder.CloseElement();
            }
            else
            {
                // The success branch uses its own sequence numbers 6 to 9, so the renderer treats
                // it as different content from the failure branch when the outcome changes.
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "confirmation-success");

                builder.OpenComponent<DevHtmlBlock>(8);
                builder.AddComponentParameter(9, "Name", "MemberConfirm.Success");
                builder.CloseComponent();

                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
