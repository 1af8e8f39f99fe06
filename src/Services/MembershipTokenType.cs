using Elvavex.Membership.Models;

namespace Elvavex.Membership.Services;

/// <summary>
/// Enum typu použitého pro token.
/// </summary>
public enum MembershipTokenType
{
    /// <summary>
    /// Distinguishes e-mail confirmation tokens from password reset tokens.
    /// </summary>
    EmailConfirmationToken,
    PasswordResetToken
}
