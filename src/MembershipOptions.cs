namespace Elvavex.Membership
{
    /// <summary>
    /// Nastaveni membership
    /// </summary>
    public class MembershipOptions
    {
    }
}
