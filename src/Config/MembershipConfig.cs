/*
 * Settings for the membership module: the repository name, whether the username is the email,
 * whether email confirmation is required, and optional identifiers for the registration,
 * password-reset and confirmed-email messages. The second constructor binds the settings to a site
 * and module key.
 */
using Elvavex.WebModules.Configs;

namespace Elvavex.Membership.Config;

public class MembershipConfig: ModuleConfigBase
{
  public string RepositoryName { get; set; } = "base";
  public bool UsernameAsEmail { get; set; } = true;
  public bool ConfirmEmail { get; set; } = false;

  public string? RegistrationEmailUUID { get; set; }
  public string? ResetPasswordEmailUUID { get; set; }
  public string? ConfirmedEmailUUID { get; set; }

  public MembershipConfig() : base() { }
  public MembershipConfig(string siteName, string moduleKey) : base()
  {
    SiteName = siteName;
    ModuleKey = moduleKey;
  }
}
