/*
 * Renders a password-change form and applies the change through the membership service.
 * Initialization checks the label texts, then resolves the user either by name plus a token or as
 * the logged-in user, and sets tokenValid. Rendering builds a Blazorise validations form with two
 * or three password fields and an error block, plus a button outside the form that runs
 * changePassword. changePassword validates every field and, unless the token was valid, checks the
 * old password. It then sets the new password, optionally confirms the email and shows a modal
 * whose callback navigates away; user, tokenValid, error and the three password strings are shared
 * across these steps.
 */
using System.Linq.Expressions;
using Elvavex.Membership.Models;
using Elvavex.Membership.Services;
using Elvavex.Web;
using Elvavex.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvavex.Membership.Components;

public class MembershipChangePassword : ComponentBase
{
	[Inject] FrontHtmlService frontHtmlService { get; set; } = null;
	[Inject] MembershipService membershipService { get; set; } = null;
	[Inject] IModalService modalService { get; set; } = null;
	[Inject] NavigationManager navManager { get; set; } = null;

	[Parameter] public string SuccessRedirectUrl { get; set; }

	[Parameter] public string Token { get; set; }

	[Parameter] public bool MailConfirm { get; set; }

	[Parameter] public string UserName { get; set; }

	[Parameter] public string SiteName { get; set; }

	bool tokenValid = false;
	string error = null;

	protected override async Task OnInitializedAsync()
	{
		await base.OnInitializedAsync();

		// Every label code read later through label() is checked here with its default text, under
		// SiteName or "base" when SiteName is null, the same fallback used for every site
		// argument.
		frontHtmlService.CheckLabel(SiteName ?? "base", "MemberChangePassword.OldPassword", "Zadejte původní heslo");
		frontHtmlService.CheckLabel(SiteName ?? "base", "MemberChangePassword.NewPassword", "Zadejte nové heslo");
		frontHtmlService.CheckLabel(SiteName ?? "base", "MemberChangePassword.RetryPassword", "Zadejte znovu pro kontrolu");
		frontHtmlService.CheckLabel(SiteName ?? "base", "MemberChangePassword.ChangePassword", "Změnit heslo");
		frontHtmlService.CheckLabel(SiteName ?? "base", "MemberChangePassword.Error", "Nebylo možné změnit heslo.");
		frontHtmlService.CheckLabel(SiteName ?? "base", "MemberChangePassword.NotEmpty", "Heslo nesmí být prázdné");
		frontHtmlService.CheckLabel(SiteName ?? "base", "MemberChangePassword.NotSame", "Zadaná hesla se neshodují.");
		frontHtmlService.CheckLabel(SiteName ?? "base", "MemberChangePassword.Title", "Změna hesla");
		frontHtmlService.CheckLabel(SiteName ?? "base", "MemberChangePassword.Changed", "Heslo bylo v pořádku nastaveno");

		// With a UserName the token is accepted if it verifies as either a password-reset or an
		// email-confirmation token; a valid token hides the old-password field and skips the
		// old-password check.
		if (!string.IsNullOrEmpty(UserName))
		{
			user = membershipService.GetUser(UserName, SiteName ?? "base");
			var verify = await membershipService.VerifyTokenAsync(user, Token, MembershipTokenType.PasswordResetToken);
			if (!verify)
				verify = await membershipService.VerifyTokenAsync(user, Token, MembershipTokenType.EmailConfirmationToken);
			tokenValid = verify;
		}
		else
		{
			user = membershipService.GetLoggedUser(SiteName ?? "base");
			// With no logged-in user, user stays null, so no fields render and only the error text
			// shows.
			if (user == null)
				error = label("MemberChangePassword.Error").ToString();
		}

		await InvokeAsync(() => this.StateHasChanged());
	}

	string oldPassword;
	string newPassword;
	string againPassword;

	MembershipUser user;

	/// <summary>
	/// Captured by AddComponentReferenceCapture during rendering and used by changePassword to run
	/// ValidateAll.
	/// </summary>
	Blazorise.Validations validations;

	MarkupString label(string code) => frontHtmlService.GetLabel(SiteName ?? "base", code);

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "form");
		builder.AddAttribute(1, "id", "changePasswordForm");
		builder.AddAttribute(2, "method", "post");
		builder.OpenComponent<Blazorise.Validations>(3);
		builder.AddComponentParameter(4, "ValidateOnLoad", false);
		builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
		{
			if (user != null)
			{
				// Each renderPasswordField call uses sequence numbers sequence through
				// sequence+13, so the fields start at 6, 20 and 34 and the error block continues
				// at 48 without overlap.
				if (!tokenValid)
					renderPasswordField(content, 6, Blazorise.ValidationRule.IsNotEmpty, "MemberChangePassword.OldPassword",
						oldPassword, value => oldPassword = value, () => oldPassword);

				renderPasswordField(content, 20, Blazorise.ValidationRule.IsNotEmpty, "MemberChangePassword.NewPassword",
					newPassword, value => newPassword = value, () => newPassword);

				// The retry field uses validSame instead of IsNotEmpty, so it also compares
				// against newPassword.
				renderPasswordField(content, 34, validSame, "MemberChangePassword.RetryPassword",
					againPassword, value => againPassword = value, () => againPassword);
			}
			if (!string.IsNullOrEmpty(error))
			{
				content.OpenElement(48, "div");
				content.AddAttribute(49, "class", "error-info");
				content.AddContent(50, error);
				content.CloseElement();
			}
		}));
		builder.AddComponentReferenceCapture(51, value => validations = (Blazorise.Validations)value);
		builder.CloseComponent();
		builder.CloseElement();

		// The button sits outside the form and has Type Button, so a click runs changePassword
		// instead of posting the form.
		builder.OpenComponent<Blazorise.Button>(53);
		builder.AddComponentParameter(54, "Type", Blazorise.ButtonType.Button);
		builder.AddComponentParameter(55, "Color", Blazorise.Color.Primary);
		builder.AddComponentParameter(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, changePassword));
		builder.AddAttribute(57, "ChildContent", (RenderFragment)(content =>
		{
			content.AddContent(58, label("MemberChangePassword.ChangePassword"));
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Wraps a label div and a password TextEdit in a Field inside a Validation; TextChanged writes
	/// edits back through setValue, and TextExpression names the bound member for validation.
	/// </summary>
	void renderPasswordField(RenderTreeBuilder builder, int sequence, Action<Blazorise.ValidatorEventArgs> validator, string labelCode,
		string value, Action<string> setValue, Expression<Func<string>> valueExpression)
	{
		builder.OpenComponent<Blazorise.Validation>(sequence);
		builder.AddComponentParameter(sequence + 1, "Validator", validator);
		builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(field =>
		{
			field.OpenComponent<Blazorise.Field>(sequence + 3);
			field.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(input =>
			{
				input.OpenElement(sequence + 5, "div");
				input.AddAttribute(sequence + 6, "class", "label-input");
				input.AddContent(sequence + 7, label(labelCode));
				input.CloseElement();
				input.OpenComponent<Blazorise.TextEdit>(sequence + 9);
				input.AddComponentParameter(sequence + 10, "Role", Blazorise.TextRole.Password);
				input.AddComponentParameter(sequence + 11, "Text", value);
				input.AddComponentParameter(sequence + 12, "TextChanged", EventCallback.Factory.Create<string>(this, setValue));
				input.AddComponentParameter(sequence + 13, "TextExpression", valueExpression);
				input.CloseComponent();
			}));
			field.CloseComponent();
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Checks run in order and each failing one overwrites ErrorText and error, so the last failure
	/// wins: with new "abc" and retry "" both the empty and mismatch checks fail and NotSame is
	/// shown.
	/// </summary>
	void validSame(Blazorise.ValidatorEventArgs e)
	{
		error = null;
		if (!tokenValid && string.IsNullOrWhiteSpace(oldPassword))
		{
			e.ErrorText = error = label("MemberChangePassword.NotEmpty").ToString();
		}
		if (string.IsNullOrWhiteSpace(e.Value as string))
		{
			e.Status = Blazorise.ValidationStatus.Error;
			e.ErrorText = error = label("MemberChangePassword.NotEmpty").ToString();
		}
		if ((e.Value as string) != newPassword)
		{
			e.Status = Blazorise.ValidationStatus.Error;
			e.ErrorText = error = label("MemberChangePassword.NotSame").ToString();
		}
	}

	protected async Task changePassword()
	{
		if (validations.ValidateAll())
		{
			error = null;
			// A valid token stands in for the old password; otherwise the old password must pass
			// CheckLoginAsync.
			bool valid = tokenValid;
			if (!valid)
				valid = await membershipService.CheckLoginAsync(user, oldPassword);

			if (!valid)
				error = label("MemberChangePassword.Error").ToString();
			else
			{
				try
				{
					await membershipService.SetPasswordAsync(user, newPassword);
					if (MailConfirm)
						await membershipService.ConfirmUserEmail(user);
					// Navigation happens only in the modal callback, with forceLoad true, to
					// SuccessRedirectUrl or "/" when it is null.
					await modalService.ShowMessageAsync(label("MemberChangePassword.Title").ToString(), label("MemberChangePassword.Changed").ToString(), () =>
					{
						navManager.NavigateTo(SuccessRedirectUrl ?? "/", true);
						return Task.FromResult(true);
					});
				}
				catch (Exception ex)
				{
					// The exception message is appended to the generic error label so the form can
					// display it.
					error = label("MemberChangePassword.Error").ToString() + ": " + ex.Message;
				}
			}
		}
		// Re-renders so a new or cleared error appears; this also runs when validation fails.
		await InvokeAsync(() => this.StateHasChanged());
	}

}
