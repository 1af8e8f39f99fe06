using Elvavex.Membership.Models;

namespace Elvavex.Membership.Tests;

public class MembershipServiceTests
{
    [Fact]
    public async Task RegisteredMemberSignsInWithHisPasswordOnly()
    {
        using var host = new MembershipHost();
        var service = host.Membership;

        var user = await service.RegisterUser(new MemberRegistrationModel { Email = "jan@example.com" }.GetUser());
        await service.SetPasswordAsync(user, "Abc123");

        Assert.True(await service.CheckLoginAsync("jan@example.com", "Abc123", "base"));
        Assert.False(await service.CheckLoginAsync("jan@example.com", "Abc124", "base"));
    }
}
