/*
 * Binds and validates a registration form, then turns it into a new MembershipUser through
 * GetUser. The validation messages are resource keys rather than display text. PasswordConfirm
 * must equal Password, and nothing in the model itself enforces other password rules.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Membership.Services;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Elvavex.Membership.Models
{
	public class MemberRegistrationModel
	{
		[Required(ErrorMessage = "MemberValidation_EmailRequired")]
		[DataType(DataType.EmailAddress)]
		[EmailAddress(ErrorMessage = "MemberValidation_EmailInvalid")]
		public virtual string Email { get; set; }

		[Required(ErrorMessage = "MemberValidation_PasswordRequired")]
		[DataType(DataType.Password)]
		[PasswordPropertyText]
		public virtual string Password { get; set; }

		public virtual string FirstName { get; set; }
		public virtual string LastName { get; set; }

		/// <summary>
		/// Reuses the PasswordRequired key, so an empty confirmation shows the same message as an
		/// empty password.
		/// </summary>
		[Required(ErrorMessage = "MemberValidation_PasswordRequired")]
		[Compare(nameof(Password), ErrorMessage = "MemberValidation_PasswordNotSame")]
		[DataType(DataType.Password)]
		[PasswordPropertyText]
		public virtual string PasswordConfirm { get; set; }

		/// <summary>
		/// The Email is trimmed and used as UserName too; a null Email throws.
		/// </summary>
		public virtual MembershipUser GetUser()
		{
			var user = ContentBase.Create<MembershipUser>();
			user.Email = this.Email.Trim();
			user.FirstName = this.FirstName;
			user.UserName = user.Email;
			user.Surname = this.LastName;
			return user;
		}
	}
}
