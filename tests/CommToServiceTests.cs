/*
 * Checks two static helpers of CommToService: getInfCode maps the kind names to 0–3 and everything
 * else, null included, to 0; checkPassword returns -1 for a long password.
 */
using System.Linq;
using IviClientUi;
using Xunit;

public class CommToServiceTests
{
    [Fact]
    public void KindNamesGiveTheirCodesAndAnythingElseWlan()
    {
        string[] kinds = { "WLAN", "AppInstall", "Proxy", "VPN", "wlan", "unknown", "", null };
        Assert.Equal(new[] { 0, 1, 2, 3, 0, 0, 0, 0 }, kinds.Select(CommToService.getInfCode));
    }

    [Fact]
    public void APasswordLongerThanTheMessageGivesAnErrorCode()
    {
        Assert.Equal(-1, CommToService.checkPassword(new string('p', 43)));
    }
}
