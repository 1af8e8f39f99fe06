/*
 * Defines the stored membership user as a content item: identity, password, lockout and personal
 * data in one record. UserName is not a column of its own but reads and writes the content UUID.
 * IsLocked, NormalizedUserName and Token are derived or transient, and FullName is filled by the
 * database.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Elvavex.Membership.Models
{
	[Schema(nameof(MembershipUser), 1)]
	public class MembershipUser : ContentBase, IUser
	{
		/// <summary>
		/// Every new user starts in the "base" repository.
		/// </summary>
		public MembershipUser() : base(nameof(MembershipUser)) { this.Repository = "base"; }

		public virtual string Email { get; set; }
		public virtual bool EmailConfirmed { get; set; }
		public virtual string PasswordHash { get; set; }
		public virtual string SecurityStamp { get; set; }
		public virtual string ConcurrencyStamp { get; set; }
		public virtual int AccessFailedCount { get; set; }
		public virtual DateTime? LockEnd { get; set; }

		[NotMapped]
		public string UserName { get => UUID; set => UUID = value; }

		public virtual string FirstName { get; set; }
		public virtual string Surname { get; set; }

		/// <summary>
		/// Computed by the database, so after FirstName or Surname change it is current only once
		/// the record is reloaded.
		/// </summary>
		[DatabaseGenerated(DatabaseGeneratedOption.Computed)]
		public string FullName { get; set; }

		public virtual string Phone { get; set; }

		[NotMapped]
		public bool IsLocked => LockEnd.HasValue && LockEnd.Value > DateTime.Now;

		/// <summary>
		/// Lowercases, whereas MembershipUserStore normalizes names to upper case.
		/// </summary>
		public string NormalizedUserName => UserName.ToLower().Trim();

		[NotMapped]
		public string Token { get; set; }

		public virtual string MembershipUUID { get; set; }

		public override int Priority => 2;
	}
}
