using Elvavex.Membership.Models;

namespace Elvavex.Membership.Components
{
    public partial class MembershipUserRegistration : MembershipUserRegistration<MemberRegistrationModel> {}
}
