/*
 * Implements the ASP.NET Core Identity user, email, password and lockout stores for
 * MembershipUser. Every operation opens its own repository context, chosen from the
 * MembershipConfig for SiteName and ModuleKey, and disposes it before returning. User id, user
 * name and normalized name are all the trimmed, upper-cased UUID. Setters that persist change the
 * passed user first, then reload the stored user by UUID, set the same field and save it. Setters
 * for values that cannot change accept only a value equal to the current one, ignoring case.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Membership.Config;
using Elvavex.Membership.Models;
using Elvavex.Web.Services;
using Microsoft.AspNetCore.Identity;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Elvavex.Membership.Services
{
	public class MembershipUserStore :
		IUserStore<MembershipUser>,
		IDisposable,
		IUserEmailStore<MembershipUser>,
		IUserPasswordStore<MembershipUser>,
		IUserLockoutStore<MembershipUser>
	{
		/// <summary>
		/// Both select the config and so the repository, and they must be set before the first call
		/// that touches the database.
		/// </summary>
		public string ModuleKey { get; set; } = MembershipService.DefaultModuleKey;
		public string SiteName { get; set; } = "base";

		protected void usingContext(Action<RepositoryDbContext> action)
		{
			var cfg = new MembershipConfig(SiteName, ModuleKey).AsActualOrDummy();
			using (var ctx = RepositoryDbContext.Create(cfg.RepositoryName))
			{
				action(ctx);
			}
		}

		protected void usingDbUser(string userUUID, bool throwOnNull, Action<RepositoryDbContext, MembershipUser> action)
		{
			var cfg = new MembershipConfig(SiteName, ModuleKey).AsActualOrDummy();
			using (var ctx = RepositoryDbContext.Create(cfg.RepositoryName))
			{
				// Matches the UUID ignoring case; when nothing matches and throwOnNull is false,
				// the action receives null.
				var user = ctx.Set<MembershipUser>().Where(it => it.UUID.ToLower() == userUUID.ToLower()).FirstOrDefault();
				if (user == null && throwOnNull) throw new Exception(string.Format("Uživatel '{0}' nebyl nalezen.", userUUID));
				action(ctx, user);
			}
		}

		#region IUserStore

		public Task<string> GetUserIdAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			// For example, UUID " abc " gives the id "ABC"; a null UUID throws.
			return Task.FromResult(user.UUID.ToUpper().Trim());
		}

		public Task<string> GetUserNameAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			return GetUserIdAsync(user, cancellationToken);
		}

		public Task SetUserNameAsync(MembershipUser user, string userName, CancellationToken cancellationToken)
		{
			// Renaming is unsupported: the only accepted name is the current one, compared
			// ignoring case.
			if (user.UUID.ToLower() != userName.ToLower()) throw new NotImplementedException();
			return Task.CompletedTask;
		}

		public Task<string> GetNormalizedUserNameAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			return GetUserIdAsync(user, cancellationToken);
		}

		public Task SetNormalizedUserNameAsync(MembershipUser user, string normalizedName, CancellationToken cancellationToken)
		{
			if (user.UUID.ToLower() != normalizedName.ToLower()) throw new NotImplementedException();
			return Task.CompletedTask;
		}

		public Task<IdentityResult> CreateAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			// Only a user that is not stored yet is saved; a stored user gets a failed result and
			// nothing is written.
			if (!user.IsDummy) return Task.FromResult(IdentityResult.Failed(new IdentityError() { Description = "User is allready registered" }));
			else
			{
				usingContext((ctx) =>
				{
					ctx.Save(user);
				});
				return Task.FromResult(IdentityResult.Success);
			}
		}

		public Task<IdentityResult> UpdateAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			// Nothing is written here; changes persist only through the setters below, which save
			// immediately.
			return Task.FromResult(IdentityResult.Success);
		}

		public Task<IdentityResult> DeleteAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			throw new NotImplementedException();
		}

		public Task<MembershipUser> FindByIdAsync(string userId, CancellationToken cancellationToken)
		{
			MembershipUser user = null;
			usingDbUser(userId, false, (ctx, u) =>
			{
				user = u;
			});
			return Task.FromResult(user);
		}

		public Task<MembershipUser> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
		{
			MembershipUser user = null;
			usingContext((ctx) =>
			{
				// The comparison is exact, so it finds users only when the caller passes the
				// upper-cased, trimmed form produced by GetNormalizedUserNameAsync.
				user = ctx.Set<MembershipUser>().Where(it => it.UUID.ToUpper().Trim() == normalizedUserName).FirstOrDefault();
			});
			return Task.FromResult(user);
		}

		public void Dispose()
		{
		}

		#endregion

		#region IUserEmailStore

		public Task SetEmailAsync(MembershipUser user, string email, CancellationToken cancellationToken)
		{
			throw new NotImplementedException();
		}

		public Task<string> GetEmailAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			return Task.FromResult(user.Email);
		}

		public Task<bool> GetEmailConfirmedAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			return Task.FromResult(user.EmailConfirmed);
		}

		public Task SetEmailConfirmedAsync(MembershipUser user, bool confirmed, CancellationToken cancellationToken)
		{
			user.EmailConfirmed = confirmed;
			// Throws when the user is not stored, after the in-memory flag has already changed.
			usingDbUser(user.UUID, true, (ctx, u) =>
			{
				u.EmailConfirmed = confirmed;
				ctx.Save(u);
			});
			return Task.CompletedTask;
		}

		public Task<MembershipUser> FindByEmailAsync(string normalizedEmail, CancellationToken cancellationToken)
		{
			MembershipUser user = null;
			usingContext((ctx) =>
			{
				// Matches only an upper-cased, trimmed email, the same form
				// GetNormalizedEmailAsync returns.
				user = ctx.Set<MembershipUser>().Where(it => it.Email.ToUpper().Trim() == normalizedEmail).FirstOrDefault();
			});
			return Task.FromResult(user);
		}

		public Task<string> GetNormalizedEmailAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			// Throws when Email is null.
			return Task.FromResult(user.Email.ToUpper().Trim());
		}

		public Task SetNormalizedEmailAsync(MembershipUser user, string normalizedEmail, CancellationToken cancellationToken)
		{
			// Null on both sides counts as equal, so a user without an email accepts a null
			// normalized email.
			if (user.Email?.ToLower() != normalizedEmail?.ToLower()) throw new NotImplementedException();
			return Task.CompletedTask;
		}

		#endregion

		#region IUserPasswordStore

		/// <summary>
		/// Writes the hash straight to the database; a user that is not stored yet
		/// (UserManager.CreateAsync with a password) keeps it until CreateAsync saves him.
		/// </summary>
		public Task SetPasswordHashAsync(MembershipUser user, string passwordHash, CancellationToken cancellationToken)
		{
			user.PasswordHash = passwordHash;
			if (user.IsDummy) return Task.CompletedTask;
			usingDbUser(user.UUID, true, (ctx, u) =>
			{
				u.PasswordHash = passwordHash;
				ctx.Save(u);
			});
			return Task.CompletedTask;
		}

		public Task<string> GetPasswordHashAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			return Task.FromResult(user.PasswordHash);
		}

		public Task<bool> HasPasswordAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			return Task.FromResult(!string.IsNullOrEmpty(user.PasswordHash));
		}

		#endregion

		#region IUserLockoutStore

		/// <summary>
		/// Lockout lives in LockEnd alone: it is enabled while LockEnd is set, and enabling it blocks the
		/// user until it is disabled or given another end. A user that is not stored yet
		/// (UserManager.CreateAsync) is left unblocked.
		/// </summary>
		public Task SetLockoutEnabledAsync(MembershipUser user, bool enabled, CancellationToken cancellationToken)
		{
			if (user.IsDummy) return Task.CompletedTask;
			// For example, with LockEnd in the past IsLocked is false and enabling writes
			// DateTime.MaxValue; with a future LockEnd the end is kept; disabling writes null.
			return setLockEnd(user, enabled ? (user.IsLocked ? user.LockEnd : DateTime.MaxValue) : null);
		}

		public Task<bool> GetLockoutEnabledAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			return Task.FromResult(user.LockEnd.HasValue);
		}

		public Task<DateTimeOffset?> GetLockoutEndDateAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			// LockEnd is local time; DateTime.MaxValue stands for no end.
			if (user.LockEnd == DateTime.MaxValue) return Task.FromResult<DateTimeOffset?>(DateTimeOffset.MaxValue);
			// DateTime.MaxValue is mapped directly so that it round-trips with
			// SetLockoutEndDateAsync; any other value is read as local time and gets the local
			// offset.
			return Task.FromResult(user.LockEnd.HasValue ? new DateTimeOffset(user.LockEnd.Value) : (DateTimeOffset?)null);
		}

		public Task SetLockoutEndDateAsync(MembershipUser user, DateTimeOffset? lockoutEnd, CancellationToken cancellationToken)
		{
			// DateTimeOffset.MaxValue becomes DateTime.MaxValue, other ends are converted to local
			// time, and null clears the lock.
			return setLockEnd(user, lockoutEnd == DateTimeOffset.MaxValue ? DateTime.MaxValue : lockoutEnd?.LocalDateTime);
		}

		/// <summary>
		/// Unlike SetLockoutEnabledAsync, this does not skip unsaved users, so it throws when the
		/// user is not stored.
		/// </summary>
		Task setLockEnd(MembershipUser user, DateTime? lockEnd)
		{
			user.LockEnd = lockEnd;
			usingDbUser(user.UUID, true, (ctx, u) =>
			{
				u.LockEnd = lockEnd;
				ctx.Save(u);
			});
			return Task.CompletedTask;
		}

		public Task<int> GetAccessFailedCountAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			return Task.FromResult(user.AccessFailedCount);
		}

		public Task<int> IncrementAccessFailedCountAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			// For example, a count of 2 writes 3 to the object and the database and returns 3.
			setAccessFailedCount(user, user.AccessFailedCount + 1);
			return Task.FromResult(user.AccessFailedCount);
		}

		public Task ResetAccessFailedCountAsync(MembershipUser user, CancellationToken cancellationToken)
		{
			setAccessFailedCount(user, 0);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Sets the object first, then the stored user; throws when the user is not stored.
		/// </summary>
		void setAccessFailedCount(MembershipUser user, int count)
		{
			user.AccessFailedCount = count;
			usingDbUser(user.UUID, true, (ctx, u) =>
			{
				u.AccessFailedCount = count;
				ctx.Save(u);
			});
		}

		#endregion
	}
}
