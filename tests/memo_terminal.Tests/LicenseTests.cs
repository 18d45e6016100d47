using Xunit;

namespace memo_terminal.Tests;

public class LicenseTests
{
    [Fact]
    public void StaysFreeWithNoSavedKey()
    {
        Assert.False(License.HasCreds);
        Assert.False(License.IsPro);
        Assert.Null(Pro.LockNotice());
        Assert.EndsWith("(PRO)", Pro.Label("지식 지도"));
    }
}
