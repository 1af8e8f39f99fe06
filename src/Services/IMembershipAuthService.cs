using System.Threading.Tasks;

namespace Elvavex.Membership.Services
{
    /// <summary>
    /// Sign-in of the module's members, for the current request's user.
    /// </summary>
    public interface IMembershipAuthService
    {
        bool IsLogged();
        bool IsAdmin();
        string LoggedUsername();
        Task<bool> LoginAsync(string userName, string password);
        Task LogoutAsync();
        /// <summary>True when the current user signed in as a member.</summary>
        bool IsMemberLogged();
    }
}
