/*
 * Describes how membership users are edited in the admin editor: which fields appear, in what
 * order and with which grid columns. The layout depends on the module's UsernameAsEmail setting.
 * Loading a new, unsaved user registers it through MembershipService, and the target is replaced
 * by the registered user. Custom actions set the password and block or unblock the user through
 * modal dialogs that resolve MembershipService from Environment.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Elvavex.Membership.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elvavex.Membership.Config;

namespace Elvavex.Membership.Models
{
	public class MembershipUserEditable : ContentEditable<MembershipUser>
	{
		MembershipService membershipService;
		/// <summary>
		/// Static, so one value is shared by every editor instance; GetModuleKey returns it unless
		/// overridden.
		/// </summary>
		public static string DefaultModuleKey;

		public MembershipUserEditable(MembershipService membershipService)
		{
			this.membershipService = membershipService;
		}

		public override IEnumerable<EditableFieldInfo> GetFields(EditableContext context)
		{
			// Site and module from the editor context choose the config that decides the username
			// layout below.
			var cfg = membershipService.GetConfig(context.SiteName, context.ModuleKey);
			var emailField = EditableHelpers.ContentField<MembershipUser>(this, it => it.Email, "base")
					.WithEditor(EditFieldType.Email)
					.WithNotNull("E-mail musí být zadán")
					.WithEmailValidation(validationText: "Neplatný e-mail");

			if (cfg.UsernameAsEmail)
			{
				// In this mode editing the email also sets UserName and, through it, the UUID, so
				// the email field takes the username's place at the top.
				emailField.WithSetValue((ed, t, v) => ((MembershipUser)t).UserName = ((MembershipUser)t).Email = (string)v);
				yield return emailField;
			}
			else
			{
				// An existing user gets a Text editor for the name; a new one gets a required
				// single-line editor and is the first, linked grid column.
				if (!context.ForCreate) yield return EditableHelpers.Field<MembershipUser>(this, it => it.UserName)
						.WithTitle("Uživatelské jméno")
						.WithEditor(EditFieldType.Text);
				else yield return EditableHelpers.Field<MembershipUser>(this, it => it.UserName)
						.WithTitle("Uživatelské jméno")
						.WithEditor(EditFieldType.SingleLine)
						.WithNotNull("Uživatelské jméno musí být zadáno")
						.WithGrid(1, GridFieldType.Link, columnSortable: true);
			}

			yield return EditableHelpers.ContentField<MembershipUser>(this, it => it.FirstName, "base");
			yield return EditableHelpers.ContentField<MembershipUser>(this, it => it.Surname, "base");
			yield return EditableHelpers.Field<MembershipUser>(this, it => it.FullName)
				.WithTitle("Jméno")
				.WithEditor(EditFieldType.Label)
				.WithGrid(2, GridFieldType.Label, columnSortable: true);
			// Without UsernameAsEmail the email is listed after the names, so it is emitted
			// exactly once in either mode.
			if (!cfg.UsernameAsEmail) yield return emailField;
			yield return EditableHelpers.ContentField<MembershipUser>(this, it => it.EmailConfirmed, "base");
			yield return EditableHelpers.ContentField<MembershipUser>(this, it => it.Phone, "base")
				.WithGrid(3, GridFieldType.Label, columnSortable: true);
			yield return EditableHelpers.Field<MembershipUser>(this, it => it.IsLocked)
				.WithTitle("Blokován")
				.WithEditor(EditFieldType.Label)
				.WithGrid(4, GridFieldType.Label, null, false, null, false);
			yield return EditableHelpers.ContentField<MembershipUser>(this, it => it.AccessFailedCount, "base");
			yield return EditableHelpers.ContentField<MembershipUser>(this, it => it.LockEnd, "base");
		}

		public virtual string GetModuleKey(MembershipUser user, EditableContext context)
		{
			return MembershipUserEditable.DefaultModuleKey;
		}

		/// <summary>
		/// AfterClear empties the name. AfterLoad on a create form registers an unsaved user and
		/// replaces the context target with the result, so later edits go to the registered user.
		/// </summary>
		public override async Task OnEvent(EditableEventArgs e)
		{
			var user = e.Context.GetTarget<MembershipUser>();

			switch (e.EventType)
			{
				case EditableEventType.AfterClear:
					user.UserName = "";
					break;
				case EditableEventType.AfterLoad:
					if (e.Context.ForCreate && user.IsDummy)
						e.Context.Target = await membershipService.RegisterUser(user, e.Context.SiteName, GetModuleKey(user, e.Context));
					break;
			}
		}

		public override IEnumerable<IEditableAction> GetCustomActions(EditableContext context)
		{
			// Only one of block or unblock is offered, chosen from IsLocked at the moment the
			// actions are built.
			var actions = base.GetCustomActions(context).ToList();
			actions.Add(new EditableAction() { Title = "Nastavit heslo", Action = setPasswordAction });
			var user = context.GetTarget<MembershipUser>();
			if (user.IsLocked)
			{
				actions.Add(new EditableAction() { Title = "Odblokovat uživatele", Action = unblockUser });
			}
			else
			{
				actions.Add(new EditableAction() { Title = "Zablokovat uživatele", Action = blockUser });
			}
			return actions;
		}

		/// <summary>
		/// The confirm callback returns false after showing an error and true otherwise, including
		/// when the user answers other than Yes.
		/// </summary>
		async Task unblockUser(EditableActionEventArgs e)
		{
			var w = (ModalWindow)e.ModalWindow;
			var user = w.context.GetTarget<MembershipUser>();
			await w.ModalService.ShowConfirmAsync("Odblokovat uživatele", "Opravdu chcete odblokovat uživatele " + user.UserName + "?", async b =>
			{
				if (b == ModalButtonType.Yes)
				{
					try
					{
						var service = Environment.GetService<MembershipService>();
						await service.UnblockUser(user);
						await w.ModalService.ShowMessageAsync(MessageLevel.Success, "Uživatel " + user.UserName + " odblokován.");
					}
					catch (System.Exception exc)
					{
						await w.ModalService.ShowExceptionAsync(exc);
						return false;
					}
				}
				return true;
			});
		}

		async Task blockUser(EditableActionEventArgs e)
		{
			var w = (ModalWindow)e.ModalWindow;
			var user = w.context.GetTarget<MembershipUser>();
			await w.ModalService.ShowConfirmAsync("Blokovat uživatele", "Opravdu chcete zablokovat uživatele " + user.UserName + "?", async b =>
			{
				if (b == ModalButtonType.Yes)
				{
					try
					{
						var service = Environment.GetService<MembershipService>();
						// Passes null as the second argument to BlockUser.
						await service.BlockUser(user, null);
						await w.ModalService.ShowMessageAsync(MessageLevel.Success, "Uživatel " + user.UserName + " zablokován.");
					}
					catch (System.Exception exc)
					{
						await w.ModalService.ShowExceptionAsync(exc);
						return false;
					}
				}
				return true;
			});
		}

		/// <summary>
		/// Asks for the new password in a password-type input that starts empty. On Ok it sets the
		/// password and finishes the modal; on an error the exception is shown and ModalResult is
		/// left unchanged.
		/// </summary>
		async Task setPasswordAction(EditableActionEventArgs e)
		{
			var w = (ModalWindow)e.ModalWindow;
			await w.ModalService.ShowInputAsync<string>("nastavení hesla", "Zadejte nové heslo uživatele", async (b, p) =>
			{
				if (b == ModalButtonType.Ok)
				{
					try
					{
						var user = w.context.GetTarget<MembershipUser>();
						var service = Environment.GetService<MembershipService>();
						await service.SetPasswordAsync(user, p);
						e.ModalResult = ModalButtonType.Finish;
					}
					catch (System.Exception exc)
					{
						await w.ModalService.ShowExceptionAsync(exc);
					}
				}
			}, opt =>
			{
				opt.EditType = ModalEditType.Password;
				return Task.FromResult("");
			});
		}

		/// <summary>
		/// Autosave is off while creating, because the record only exists after registration; the
		/// delete prompt shows both FullName and UserName.
		/// </summary>
		public override EditableOptions GetOptions(EditableContext context)
		{
			return new EditableOptions
			{
				AllowAutosave = !context.ForCreate,
				EditTitle = context.ForCreate ? "Nový uživatel" : "Upravit uživatele",
				EditDescription = "",
				OnGetDeleteConfirm = (m) => $"Opravdu chcete odstranit uživatele '{m.GetTarget<MembershipUser>().FullName}' ({m.GetTarget<MembershipUser>().UserName}) ?"
			};
		}
	}
}
