/*
 * Checks that with no key the program stays free, and that a key the license server refuses is
 * kept but leaves it free, with a notice.
 */
using Xunit;

namespace memo_terminal.Tests;

public class LicenseTests
{
    [Fact]
    public async Task StaysFreeWithNoKeyAndWhenTheServerRefusesAKey()
    {
        Assert.False(License.HasCreds);
        Assert.False(License.IsPro);
        Assert.Null(Pro.LockNotice());
        Assert.EndsWith("(PRO)", Pro.Label("지식 지도"));

        Assert.False(await License.ActivateAsync("me@example.com", "KEY-1234"));
        Assert.True(License.HasCreds);
        Assert.False(License.IsOffline);   // the server answered
        Assert.False(License.IsPro);
        Assert.Contains("확인되지 않아요", Pro.LockNotice());
    }
}
