/*
 * Lets a member request a password-reset e-mail by entering an address. OnInitialized passes a
 * default text for every label code to FrontHtmlService, and label() reads them back for the same
 * site. The render tree builds a form with a Blazorise Validations wrapper, whose validator checks
 * the e-mail field, and a button that calls sendPasswordLink. sendPasswordLink uses the captured
 * validations reference to run all validators, then looks the user up by e-mail and sends the
 * reset mail. Error text goes into the error field and appears under the field on the next render.
 * On success a modal message is shown, and its callback navigates to a redirect target kept within
 * the site's own scheme and host.
 */
using Blazorise;
using Elvavex.Membership.Models;
using Elvavex.Membership.Services;
using Elvavex.Web.Helpers;
using Elvavex.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Elvavex.Membership.Components
{
    public partial class MembershipForgotPassword : ComponentBase
    {
        #region Injected services
        /// <summary>
        /// FrontHtmlService - service pro počištění HTML
        /// </summary>
        [Inject]
        private FrontHtmlService frontHtmlService { get; set; } = null;
        
        /// <summary>
        /// MembershipService - služba pro práci s uživateli
        /// </summary>
        [Inject]
        private MembershipService membershipService { get; set; } = null;

        /// <summary>
        /// ModalService - služba pro práci s modálními okny
        /// </summary>
        [Inject]
        private Elvavex.Web.IModalService modalService { get; set; } = null;

        /// <summary>
        /// NavigationManager - služba pro práci s navigací
        /// </summary>
        [Inject]
        private NavigationManager navManager { get; set; } = null;
        #endregion

        /// <summary>
        /// Return URL
        /// </summary>
        [Parameter]
        public string SuccessRedirectUrl { get; set; }


        /// <summary>
        /// Název webu
        /// </summary>
        [Parameter]
        public string SiteName { get; set; }

        /// <summary>
        /// Zadaný e-mail
        /// </summary>
        private string email;

        /// <summary>
        /// Reference na validace formuláře
        /// </summary>
        private Blazorise.Validations validations;

        /// <summary>
        /// inicializace komponenty
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Each label uses the same "base" fallback as label(), so lookups find the texts
            // registered here.
            frontHtmlService.CheckLabel(SiteName ?? "base","MemberLostPassword.EnterEmail","Zadejte e-mail");
            frontHtmlService.CheckLabel(SiteName ?? "base","MemberLostPassword.SendLostPassword","Zaslat zapomenuté heslo");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLostPassword.EmptyEmail", "E-mail musí být zadán");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLostPassword.NotValidEmail", "E-mail není platný");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLostPassword.UnknownEmail", "Zadaný e-mail není v systému registrován");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLostPassword.Error", "Chyba zaslání zapomenutého hesla");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLostPassword.Title", "Zapomenuté heslo");
            frontHtmlService.CheckLabel(SiteName ?? "base", "MemberLostPassword.Success", "E-mail pro změnu hesla byl zaslán na Váš e-mail. Zkontrolujte prosím e-mailového klienta");
        }

        /// <summary>
        /// Return labe from Frontservices
        /// </summary>
        /// <param name="code">kod labelu</param>
        /// <returns>MarkupString - label</returns>
        private MarkupString label(string code) =>
            frontHtmlService.GetLabel(SiteName ?? "base", code);
        #region validace vstupuPrihlášení

        /// <summary>
        /// Chybova hlaška
        /// </summary>
        string error = null;

        /// <summary>
        /// Validace emailu
        /// </summary>
        /// <param name="e">validator</param>
        private void validate(ValidatorEventArgs e)
        {
            // Status starts as Success and error is cleared, so a value that passes both checks
            // leaves no message from an earlier run.
            e.Status = ValidationStatus.Success;
            error = null;
            var value = (string)e.Value;

            // A null or empty value gets the EmptyEmail text; the format check runs only on
            // non-empty input.
            if (string.IsNullOrEmpty(value))
            {
                e.Status = ValidationStatus.Error;
                error = label("MemberLostPassword.EmptyEmail").ToString();
            }
            else
            { 
                // Validate is called with null as its first argument, and its result is read
                // through .Result because this validator callback is a synchronous Action.
                Elvavex.Web.Models.EmailValidation validation = new();
                if (!validation.Validate(null,value).Result)
                {
                    e.Status = ValidationStatus.Error;
                    error = label("MemberLostPassword.NotValidEmail").ToString();
                }
            }
        }
        #endregion

        /// <summary>
        /// E-mail odeslati link na vyresetovani hesla
        /// </summary>
        protected async Task sendPasswordLink()
        {
            // error is cleared first. ValidateAll then calls validate, which may set it again, so
            // a validation message survives into the render below.
            error = null;

            // If the Validations reference has not been captured yet, the expression yields false
            // and nothing is sent; only the re-render at the end runs.
            if (validations?.ValidateAll() ?? false)
            {
                try
                {
                    // SiteName is passed here as given, without the "base" fallback that the
                    // labels use. An unknown address sets UnknownEmail and no mail is sent.
                    var user = membershipService.GetUserByEmail(email, SiteName);
                    if (user == null)
                        error = label("MemberLostPassword.UnknownEmail").ToString();
                    else
                        await membershipService.SendPasswordResetEmail(user, SiteName);
                }
                catch (Exception ex)
                {
                    // The exception message follows the localized Error label, giving text of the
                    // form "label: message"; concatenation converts the MarkupString to a string.
                    error = label("MemberLostPassword.Error") + ": " + ex.Message;
                }

                // The modal appears only when neither the lookup nor an exception set error. Its
                // callback forces a full page load to the checked target and returns a completed
                // task.
                if (error == null)
                    await modalService.ShowMessageAsync(label("MemberLostPassword.Title").ToString(),
                        label("MemberLostPassword.Success").ToString(), () =>{
                            navManager.NavigateTo(successRedirectTarget(),true);
                            return Task.FromResult(true);
                        });
            }

            // Renders any error set above, including when validation failed and nothing was sent.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Cilova adresa po uspesnem odeslani - pouze v ramci tohoto webu
        /// </summary>
        /// <returns>adresa pro presmerovani</returns>
        private string successRedirectTarget()
        {
            // A null SuccessRedirectUrl goes to the site root.
            if (SuccessRedirectUrl == null)
                return "/";

            // The URL is resolved against BaseUri and accepted only if its scheme, host and port
            // match. For example, a relative path such as "/account" keeps the base's scheme and
            // host, so its absolute form is returned. An absolute URL to another host, or to
            // another scheme or port, differs in SchemeAndServer and yields "/".
            var baseUri = new Uri(navManager.BaseUri);
            if (Uri.TryCreate(baseUri, SuccessRedirectUrl, out var target) &&
                Uri.Compare(target, baseUri, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                    StringComparison.OrdinalIgnoreCase) == 0)
                return target.AbsoluteUri;

            return "/";
        }

        /// <summary>
        /// Build View
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "form");
            builder.AddAttribute(1, "id", "forgotPasswordForm");
            builder.AddAttribute(2, "method", "post");

            // ValidateOnLoad is false, so the empty field is not flagged before the user types or
            // presses the button.
            builder.OpenComponent<Blazorise.Validations>(3);
            builder.AddComponentParameter(4, "ValidateOnLoad", false);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(formBuilder =>
            {
                formBuilder.OpenElement(6, "input");
                formBuilder.AddAttribute(7, "type", "hidden");
                formBuilder.AddAttribute(8, "value", this.HtmlRaw(SuccessRedirectUrl));
                formBuilder.AddAttribute(9, "name", "redirect");
                formBuilder.CloseElement();

                formBuilder.OpenComponent<Blazorise.Validation>(11);
                // validate is bound as this field's validator; sendPasswordLink reaches it through
                // ValidateAll.
                formBuilder.AddComponentParameter(12, "Validator", new Action<ValidatorEventArgs>(validate));
                formBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(fieldBuilder =>
                {
                    fieldBuilder.OpenElement(14, "div");
                    fieldBuilder.AddAttribute(15, "class", "label-input");
                    fieldBuilder.AddContent(16, label("MemberLostPassword.EnterEmail"));
                    fieldBuilder.CloseElement();

                    fieldBuilder.OpenComponent<Blazorise.TextEdit>(18);
                    fieldBuilder.AddComponentParameter(19, "name", "email");
                    fieldBuilder.AddComponentParameter(20, "Text", email);
                    // TextChanged writes the typed value back into email, which sendPasswordLink
                    // reads. TextExpression identifies the bound field to Blazorise.
                    fieldBuilder.AddComponentParameter(21, "TextChanged",
                        EventCallback.Factory.Create<string>(this, (string value) => email = value));
                    fieldBuilder.AddComponentParameter(22, "TextExpression",
                        (Expression<Func<string>>)(() => email));
                    fieldBuilder.CloseComponent();
                }));
                formBuilder.CloseComponent();

                // The error block renders only when validation or sending left a message.
                if (!string.IsNullOrEmpty(error))
                {
                    formBuilder.OpenElement(23, "div");
                    formBuilder.AddAttribute(24, "class", "error-info");
                    formBuilder.AddContent(25, error);
                    formBuilder.CloseElement();
                }
            }));
            // The reference is assigned when the Validations component renders, and
            // sendPasswordLink depends on it.
            builder.AddComponentReferenceCapture(26, value => validations = (Blazorise.Validations)value);
            builder.CloseComponent();

            builder.AddMarkupContent(27, "<div class=\"cl\"></div>");

            builder.OpenComponent<Blazorise.Button>(28);
            // A button of type "button" does not submit the surrounding form natively, so a click
            // only runs sendPasswordLink through the onclick callback.
            builder.AddComponentParameter(29, "Type", ButtonType.Button);
            builder.AddComponentParameter(30, "Color", Blazorise.Color.Primary);
            builder.AddComponentParameter(31, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, sendPasswordLink));
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(33, label("MemberLostPassword.SendLostPassword"));
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }
    }
}
