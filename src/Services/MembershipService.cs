/*
 * Implements membership operations on top of per-site, per-module configuration. It reads users
 * straight from the repository database named by that configuration, and runs Identity work
 * through a UserManager or SignInManager taken from a fresh scope for each call. Registration
 * creates the user, reloads it and can chain into the registration mail. The mail helpers all pass
 * through SendEmail, which looks up each configured mail and can attach a freshly generated token
 * to the user first. The only shared state is the root service provider held since construction.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Membership.Config;
using Elvavex.Membership.Models;
using Elvavex.Web.Authentication;
using Elvavex.Web.Mails;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Elvavex.Web.Services.Membership;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
namespace Elvavex.Membership.Services
{
    public class MembershipService : IMembershipService
    {
        /// <summary>
        /// Message keys: GetDefaultMessage maps each of them to a default Czech text.
        /// </summary>
        public const string ValidationEmailRequired = "MemberValidation_EmailRequired";
        public const string ValidationPasswordRequired = "MemberValidation_PasswordRequired";
        public const string ValidationEmailInvalid = "MemberValidation_EmailInvalid";
        public const string ValidationEmailAlreadyRegistered = "MemberValidation_EmailAlreadyRegistered";
        public const string ValidationPasswordNotSame = "MemberValidation_PasswordNotSame";
        public const string RegistrationMessageTitle = "MemberRegistration_MessageTitle";
        public const string RegistrationSuccessMessage = "MemberRegistration_SuccessMessage";

        /// <summary>
        /// Module key used when none is given, and also the value of the membership claim added at
        /// sign-in.
        /// </summary>
        public static string DefaultModuleKey = "default";
        public MembershipService(IServiceProvider _serviceProvider)
        {
            serviceProvider = _serviceProvider;
        }
        IServiceProvider serviceProvider;

        /// <summary>
        /// Vrací defaultní text pro daný klíč
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public virtual string GetDefaultMessage(string key)
        {
            // Any key not listed comes back unchanged, so "Foo" yields "Foo"; the method is
            // virtual and can be overridden to supply other texts.
            switch (key)
            {
                case MembershipService.ValidationEmailRequired:
                    return "E-mail musí být zadán";
                case MembershipService.ValidationPasswordRequired:
                    return "Heslo musí být zadáno";
                case MembershipService.ValidationEmailInvalid:
                    return "Neplatná mailová adresa";
                case MembershipService.ValidationEmailAlreadyRegistered:
                    return "E-mail již je registrován";
                case MembershipService.ValidationPasswordNotSame:
                    return "Zadaná hesla se neshodují";
                case MembershipService.RegistrationMessageTitle:
                    return "Registrace";
                case MembershipService.RegistrationSuccessMessage:
                    return "Vaše registrace proběhla v pořádku. Informace byly zaslány na Vámi uvedený e-mail.";

                default:
                    return key;
            }

        }


        public virtual MembershipConfig GetConfig(string siteName, string modulekey=null)
        {
            // A blank site name, including whitespace such as "  ", becomes "base", whereas the
            // module key is only replaced when null or empty, so " " stays as it is.
            if (string.IsNullOrWhiteSpace(siteName))
                siteName = "base";
            if (string.IsNullOrEmpty(modulekey))
                modulekey = DefaultModuleKey;

            var cfg = new MembershipConfig(siteName, modulekey);

            // AsActual yields the stored config, or null when there is none; in that case the
            // newly built instance is used.
            cfg = cfg.AsActual() ?? cfg;


            // A dummy config is saved before it is returned, so the first request for a site and
            // module leaves a stored config behind.
            if (cfg.IsDummy)
                cfg.Save();
            return cfg;
        }

        public virtual MembershipUser GetUser(string UUID, string siteName = "base", string modulekey=null)
        {
            var cfg = GetConfig(siteName, modulekey);
            // Each lookup opens its own context on the config's repository and disposes it on
            // return; the result is null when no user has that UUID.
            using (var ctx = RepositoryDbContext.Create(cfg.RepositoryName))
            {
                return ctx.Set<MembershipUser>().Where(it => it.UUID == UUID).FirstOrDefault();
            }
        }

        public virtual MembershipUser GetUserByEmail(string email, string siteName = "base", string modulekey = null)
        {
             var cfg = GetConfig(siteName, modulekey);
            using (var ctx = RepositoryDbContext.Create(cfg.RepositoryName))
            {
                return ctx.Set<MembershipUser>().Where(it => it.Email.Trim().ToLower() == email.Trim().ToLower()).FirstOrDefault();
            }
        }

        /// <summary>
        /// Zaregistruje uživatele
        /// a odeslal e-mail
        /// </summary>
        /// <param name="user"></param>
        /// <param name="siteName"></param>
        /// <param name="modulekey"></param>
        /// <param name="sendEmail"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public virtual async Task<MembershipUser> RegisterUser(MembershipUser user, string siteName = "base", string modulekey=null,  bool sendEmail = true)
        {
            using (var scope = createScope())
            {
                var cfg = GetConfig(siteName, modulekey);
                // When the config does not ask for e-mail confirmation, the user is created
                // already confirmed, so that setting no longer blocks sign-in.
                if (!cfg.ConfirmEmail)
                    user.EmailConfirmed = true;

                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();

                // Created without a password; Identity validation errors are joined into the
                // exception text as "Code Description" pairs separated by ";".
                var r = await userManager.CreateAsync(user);
                if (!r.Succeeded)
                    throw new Exception("Nebylo možné vytvořit uživatele '" + user?.UserName + "': " + r.Errors.Select(it => (it.Code + " " + it.Description)).Join(";"));
                // The user is reloaded from the repository by UUID, so the returned instance and
                // the one mailed are the stored record, not the caller's object.
                user = GetUser(user.UUID, siteName);
                if (sendEmail)
                    await SendRegistrationEmail(user, siteName);
                return user;
            }
        }



        /// <summary>
        /// Odešle uživateli email pro obnovení hesla
        /// </summary>
        /// <param name="user"></param>
        /// <param name="siteName"></param>
        /// <returns></returns>
        public virtual Task SendPasswordResetEmail(MembershipUser user, string siteName = "base")
        {
            // For each configured mail, a new reset token is generated inside that mail's scope
            // and stored in user.Token before the user is passed to SendMessage.
            return SendEmail(user, (MembershipConfig cfg) => cfg.ResetPasswordEmailUUID,
                async (IServiceScope scope, IMailConfig msg) =>
                {
                    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();
                    user.Token = await userManager.GeneratePasswordResetTokenAsync(user);
                }
                , siteName);
        }

        /// <summary>
        /// Odešle přihášenému uživateli email pro potvrzení
        /// </summary>
        /// <param name="user"></param>
        /// <param name="siteName"></param>
        /// <returns></returns>
        public virtual Task SendRegistrationEmail(MembershipUser user, string siteName = "base")
        {


            // Same flow as the reset mail, but it stores an email confirmation token in
            // user.Token.
            return SendEmail(user, (MembershipConfig cfg) => cfg.RegistrationEmailUUID,
                async (IServiceScope scope, IMailConfig msg) =>
                {
                    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();
                    user.Token = await userManager.GenerateEmailConfirmationTokenAsync(user);

                }
                , siteName);


        }

        /// <summary>
        /// Odešle uživateli email po potvrzení
        /// </summary>
        /// <param name="user"></param>
        /// <param name="siteName"></param>
        /// <returns></returns>
        public virtual Task SendConfirmedEmail(MembershipUser user, string siteName = "base") => SendEmail(user, (MembershipConfig cfg) => cfg.ConfirmedEmailUUID, null, siteName);

        /// <summary>
        /// Odešle email
        /// </summary>
        /// <param name="user"></param>
        /// <param name="getMailUUID"></param>
        /// <param name="beforeSend"></param>
        /// <param name="siteName"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        protected virtual async Task SendEmail(MembershipUser user, Func<MembershipConfig, string> getMailUUID, Func<IServiceScope, IMailConfig, Task> beforeSend, string siteName = "base")
        {
            
            // Always reads the default module's config for the site, and looks the mails up under
            // that config's site (an empty name is "base"). Nothing is sent when no mail UUID is set.
            var cfg = GetConfig(siteName);
            // Several mail UUIDs may be configured in one value: "a;b,,c" splits into a, b and c,
            // and empty entries are skipped.
            var mailUUID = getMailUUID(cfg);
            if (!string.IsNullOrEmpty(mailUUID))
            {
                using (var scope = createScope())
                {

                    var msgService = scope.ServiceProvider.GetService<MessageService>();

                    foreach (var mUUID in mailUUID.Split(",;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A missing mail throws at that point, after any earlier mails in the list
                        // have already been sent.
                        var msg = new MailConfig() { UUID = mUUID, SiteName = cfg.SiteName }.AsActual();
                        if(msg==null)
                         throw new Exception($"Email '{mUUID}' nebyl nalezen.");
                        // The recipient is always the user's own address, whatever the stored mail
                        // had.
                        msg.RecipientAddresses = user.Email;

                        if (beforeSend!=null)
                            await beforeSend(scope, msg);

                        await msgService.SendMessage(msg, user, user);
                    }

                }

            }
        }

        public virtual async Task SetPasswordAsync(MembershipUser user, string password)
        {
            using (var scope = createScope())
            {
                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();

                // The reset token is generated and spent at once, so the password is replaced
                // without knowing the old one; the password validators still apply, and failure
                // throws with the joined errors.
                var pt = await userManager.GeneratePasswordResetTokenAsync(user);
                var r = await userManager.ResetPasswordAsync(user, pt, password);
                if (!r.Succeeded)
                    throw new Exception("Nebylo možné nastavit heslo uživatele '" + user?.UserName + "': " + r.Errors.Select(it => (it.Code + " " + it.Description)).Join(";"));
            }
        }

        public virtual async Task<IEnumerable<IdentityError>> CheckPasswordValid(string password)
        {
            using (var scope = createScope())
            {
                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();

                // Every validator runs with a null user. With the settings made in AddMembership,
                // "abc" fails only on length.
                var validators = await Task.WhenAll(userManager.PasswordValidators.Select(it => it.ValidateAsync(userManager, null, password)));
                if (validators.Any(it => it.Succeeded == false))
                    return validators.Where(it => it.Succeeded == false).SelectMany(it => it.Errors);
                // Returns null, not an empty list, when every validator passes, so callers must
                // check for null.
                return null;
            }
        }
        public virtual async Task ConfirmUserEmail(MembershipUser user)
        {
            // An already confirmed user is left alone, and no mail is sent.
            if (!user.EmailConfirmed)
            {
                using (var scope = createScope())
                {
                    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();

                    // Confirmation uses a token it creates itself, so no token from the user is
                    // needed.
                    var pt = await userManager.GenerateEmailConfirmationTokenAsync(user);
                    var r = await userManager.ConfirmEmailAsync(user, pt);
                    if (!r.Succeeded)
                        throw new Exception("Nebylo možné potvrdit email uživatele '" + user?.UserName + "': " + r.Errors.Select(it => (it.Code + " " + it.Description)).Join(";"));

                }
                // Set on the passed instance as well, so the caller's object matches the stored
                // state before the confirmed mail is sent.
                user.EmailConfirmed = true;
                await SendConfirmedEmail(user);
            }
        }

        public virtual async Task UnblockUser(MembershipUser user)
        {
            using (var scope = createScope())
            {
                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();

                // Turns off lockout for the account, which clears its lockout end.
                var r = await userManager.SetLockoutEnabledAsync(user, false);
                // Failure throws with the Identity errors joined by ";".
                if (!r.Succeeded)
                    throw new Exception("Nebylo možné odblokovat uživatele '" + user?.UserName + "': " + r.Errors.Select(it => (it.Code + " " + it.Description)).Join(";"));
            }
        }
        /// <summary>
        /// toDate converts implicitly to a DateTimeOffset for SetLockoutEndDateAsync.
        /// </summary>
        public virtual async Task BlockUser(MembershipUser user, DateTime? toDate = null)
        {
            using (var scope = createScope())
            {
                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();

                var r = await userManager.SetLockoutEnabledAsync(user, true);
                // Enabling lockout blocks the account until it is unblocked; with toDate, it is
                // blocked until that moment.
                if (r.Succeeded && toDate.HasValue)
                r = await  userManager.SetLockoutEndDateAsync(user, toDate.Value);
                if (!r.Succeeded)
                    throw new Exception("Nebylo možné odblokovat uživatele '" + user?.UserName + "': " + r.Errors.Select(it => (it.Code + " " + it.Description)).Join(";"));
            }
        }

        public virtual async Task<bool> VerifyTokenAsync(MembershipUser user, string token, MembershipTokenType type)
        {
            // Empty tokens and missing users fail without reaching Identity.
            if (string.IsNullOrEmpty(token) || user == null)
                return false;
            using (var scope = createScope())
            {
                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<MembershipUser>>();
                var provider = "";
                var purpose = "";
                switch (type)
                {
                    // The purpose strings match those UserManager uses when generating email
                    // confirmation and password reset tokens, so tokens made by
                    // SendRegistrationEmail and SendPasswordResetEmail verify here. Provider names
                    // come from the Identity options.
                    case MembershipTokenType.EmailConfirmationToken:
                        provider = userManager.Options.Tokens.EmailConfirmationTokenProvider;
                        purpose = "EmailConfirmation";
                        break;
                    case MembershipTokenType.PasswordResetToken:
                        provider = userManager.Options.Tokens.PasswordResetTokenProvider;
                        purpose = "ResetPassword";
                        break;
                    default:
                        // Any other token type throws instead of returning false.
                        throw new NotImplementedException($"Token type {type} is not implemented.");
                }
                // Awaited inside the scope, so the user manager outlives the verification.
                return await userManager.VerifyUserTokenAsync(user, provider, purpose, token);
            }
        }


        public virtual async Task<bool> CheckLoginAsync(MembershipUser user, string password)
        {
            // A missing user fails like a wrong password.
            if (user == null)
                return false;
            using (var scope = createScope())
            {
                var signManager = scope.ServiceProvider.GetRequiredService<SignInManager<MembershipUser>>();
                // lockoutOnFailure is false, so failed checks add no lockout count; a locked-out
                // user, or an unconfirmed one under RequireConfirmedAccount, still fails.
                var res=  await signManager.CheckPasswordSignInAsync(user, password, false);
                return res.Succeeded;
            }
        }
        public virtual Task<bool> CheckLoginAsync(string userName, string password, string siteName, string moduleKey=null)
        {
            // userName is looked up as a UUID; a user name that is not found fails the check.
            return CheckLoginAsync(GetUser(userName, siteName, moduleKey), password);
        }

        /// <summary>
        /// Resolves the auth service from a new scope and treats its logged user name as the UUID
        /// passed to GetUser; null means no member is logged in or the user is not found.
        /// </summary>
        public MembershipUser GetLoggedUser(string siteName, string modulekey = null)
        {
            try
            {
                using (var scope = createScope())
                {
                    var auth = scope.ServiceProvider.GetRequiredService<IMembershipAuthService>();
                    if (!auth.IsMemberLogged())
                        return null;
                    return GetUser(auth.LoggedUsername(), siteName, modulekey);
                }
            }catch (ObjectDisposedException) 
            { 
                return null; 
            }
        }

        /// <summary>
        /// The interface form returns the same user typed as IUser.
        /// </summary>
        IUser IMembershipService.GetLoggedUser(string siteName, string modulekey)
        {
            return GetLoggedUser(siteName,  modulekey);
        }

        /// <summary>
        /// Every caller wraps the scope in using, so services resolved from it, such as
        /// UserManager, live only for that one operation; this is virtual so the scope source can
        /// be swapped.
        /// </summary>
        protected virtual IServiceScope createScope()
        {
            return serviceProvider.CreateScope();
        }

        public virtual void UpdateUser(MembershipUser user)
        {
            // The repository is taken from the user itself, falling back to "base", not from the
            // membership config; Save stages the user and SaveChanges writes it.
            using var ctx = RepositoryDbContext.Create(user.Repository ?? "base");
            ctx.Save<MembershipUser>(user);
            ctx.SaveChanges();
        }
    }
}
