/*
 * Runs each MomGnssServiceCS build under Mono, with the position or access given through
 * environment variables, and checks the JSON or Invalid it prints, its exit code and its stderr
 * notice.
 */
using Xunit;

public class LocationReaderTests
{
    [Theory]
    [InlineData("004_MomGnssServiceCS")]
    [InlineData("005_MomGnssServiceCS")]
    public void PrintsPositionOrInvalidWithExitCode(string part)
    {
        string exe = Repo.Output(part, "MomGnssServiceCS.exe"), stdout, stderr;

        Assert.Equal(0, Repo.Run("mono", exe, out stdout, out stderr, "GNSS_POSITION", "35.681236,139.767125"));
        Assert.Equal("{\"latitude\":35.681236,\"longitude\":139.767125}", stdout.Trim());
        // A German locale, which writes decimal commas, must still give dot-decimal JSON.
        Assert.Equal(0, Repo.Run("mono", exe, out stdout, out stderr, "GNSS_POSITION", "35.681236,139.767125", "LC_ALL", "de_DE.UTF-8"));
        Assert.Equal("{\"latitude\":35.681236,\"longitude\":139.767125}", stdout.Trim());

        Assert.Equal(252, Repo.Run("mono", exe, out stdout, out stderr, "GNSS_ACCESS", "denied"));
        Assert.Equal("Invalid", stdout.Trim());
        Assert.Contains("<text id=\"1\">Mobiconnect</text><text id=\"2\">位置情報設定をオンにしてください。</text>", stderr);

        // With neither variable set, the exit code is 251 rather than the 252 given for denied
        // access.
        Assert.Equal(251, Repo.Run("mono", exe, out stdout, out stderr));
        Assert.Equal("Invalid", stdout.Trim());
    }
}
