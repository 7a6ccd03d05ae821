/*
 * Runs MomClientS.exe under Mono against EnrollServer, started on the port named in the shipped
 * ServerInfo.ini, and checks exit codes and the MO store afterwards. Each test gets a reset store
 * and a temporary profile folder that serves as both userprofile and the firmware folder. Install
 * must be called before any run that needs settings, because a run removes ServerInfo.ini and the
 * disclaimer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MomClientS;
using Xunit;

/// <summary>MomClientS.exe run as a process, against the stand-in enrollment servers.</summary>
public class MomClientSTests : IDisposable
{
    const string Settings = Repo.MomClient + "/MoRoot/";
    readonly string profile = Path.Combine(Path.GetTempPath(), "MomClientSTests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Taken from the shipped ServerInfo.ini, so the server listens where the client is set to
    /// connect.
    /// </summary>
    readonly string port;
    Process server;

    public MomClientSTests()
    {
        Repo.ResetMomClient();
        Directory.CreateDirectory(Path.Combine(profile, "Documents"));
        File.WriteAllText(Path.Combine(profile, "sys_vendor"), "Contoso Ltd.");
        File.WriteAllText(Path.Combine(profile, "product_name"), "Model X1");
        port = Regex.Match(File.ReadAllText(Shipped("ServerInfo.ini")), @"127\.0\.0\.1:(\d+)/").Groups[1].Value;
        StartServer();
    }

    void StartServer()
    {
        server = Process.Start(new ProcessStartInfo("mono", Repo.Output("stubs/EnrollServer", "EnrollServer.exe") + " " + port)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        // Waits for the server's first line of output before the test goes on.
        server.StandardOutput.ReadLine();
    }

    void StopServer()
    {
        server.Kill();
        server.WaitForExit();
    }

    public void Dispose()
    {
        StopServer();
        Directory.Delete(profile, true);
    }

    static string Shipped(string file)
    {
        return Path.Combine(Repo.Root, "003_MomClientS/MoRoot", file);
    }

    /// <summary>Lays the installer's ServerInfo.ini and disclaimer in place, as each run consumes them.</summary>
    static void Install()
    {
        foreach (string file in new[] { "ServerInfo.ini", "logging_disclaimer.rtf" })
            File.Copy(Shipped(file), Settings + file, true);
    }

    string Enrollment(string password)
    {
        // The file lies inside the profile, and an enroll run deletes it.
        string file = Path.Combine(profile, "enroll.xml");
        File.WriteAllText(file, "<InputData><enrollCompanyId>C0001</enrollCompanyId><enrollUId>user01</enrollUId>"
            + (password == null ? "" : "<enrollPassword>" + password + "</enrollPassword>")
            + "<enrollOwnerName>山田 太郎</enrollOwnerName><analyticsAgreement>true</analyticsAgreement></InputData>");
        return file;
    }

    /// <summary>The exit code's low byte, as Linux reports it.</summary>
    int Run(string arguments)
    {
        return Repo.Run("mono", Repo.Output("003_MomClientS/src/MomClientS", "MomClientS.exe") + " " + arguments, out _, out _,
            "MONO_IOMAP", "all", "userprofile", profile, "DMI_ID_DIR", profile);
    }

    static string Text(string node)
    {
        return Encoding.UTF8.GetString(Repo.MoValue(node));
    }

    [Fact]
    public void ServerSettingsAndArgumentsRefused()
    {
        // With no ServerInfo.ini the exit code is 3, and a file naming only a register URL also
        // gives 3 and is removed.
        Assert.Equal(0x03, Run(""));
        File.WriteAllText(Settings + "ServerInfo.ini", "[ServerInfo]\nREGISTER_SERVER_URL=http://127.0.0.1:8089/register\n");
        Assert.Equal(0x03, Run(""));
        Assert.False(File.Exists(Settings + "ServerInfo.ini"));
        // /enroll with no file is refused with 1, and /silent alone with settings installed gives
        // 8.
        Assert.Equal(0x01, Run("/enroll"));
        Install();
        Assert.Equal(0x08, Run("/silent"));
    }

    [Fact]
    public void SilentEnrollWithoutPasswordStillTakesTheDisclaimerAnswer()
    {
        Install();
        string file = Enrollment(null);
        // No password gives 4, yet the logging answer is saved and both the disclaimer and the
        // input file are removed.
        Assert.Equal(0x04, Run("/silent /enroll " + file));
        Assert.Equal("true", Text("DeviceCtrl/Activity/Logging/Accepted"));
        Assert.False(File.Exists(Settings + "logging_disclaimer.rtf"));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void SilentEnrollWritesTheProvisionedAccount()
    {
        Install();
        // A wrong password gives 5 and leaves the account nodes empty.
        Assert.Equal(0x05, Run("/silent /enroll " + Enrollment("wrong")));
        Assert.Empty(Repo.MoValue("DMAcc/ServerID"));
        Assert.Empty(Repo.MoValue("DMAcc/AppAuth/ClCred0/AAuthName"));

        Install();
        Assert.Equal(0, Run("/silent /enroll " + Enrollment("pass01")));
        Assert.Equal("DMServer", Text("DMAcc/ServerID"));
        Assert.Equal("DMServer", Text("DMAcc/AppAuth/ServCred0/AAuthName"));
        Assert.Equal("http://127.0.0.1:8089/dm", Text("DMAcc/AppAddr/1/Addr"));
        // AAuthData holds 16 bytes, DevId is WDID: followed by 18 digits, and Man and Mod come
        // from the firmware files in the profile.
        Assert.Equal(16, Repo.MoValue("DMAcc/AppAuth/ServCred0/AAuthData").Length);
        Assert.Matches("^WDID:[0-9]{18}$", Text("DevInfo/DevId"));
        Assert.Equal("Contoso Ltd.", Text("DevInfo/Man"));
        Assert.Equal("Model X1", Text("DevInfo/Mod"));
        var mo = new MOSetting();
        // MOSetting in the test process computes the same device ID and MAC address that the run
        // stored.
        Assert.Equal(mo.getGDID(), Text("DevInfo/DevId"));
        Assert.Equal(mo.getMacAddr(), Text("DevDetail/MACAddress"));

        // After a restart the server still gives this device's wap document, carrying the client
        // credentials the run stored.
        StopServer();
        StartServer();

        string wap = new System.Net.WebClient().DownloadString("http://127.0.0.1:8089/wap?devId=" + Uri.EscapeDataString(mo.getGDID()));
        Assert.Contains("name=\"AAUTHNAME\" value=\"" + Text("DMAcc/AppAuth/ClCred0/AAuthName") + "\"", wap);
        Assert.Contains("name=\"AAUTHSECRET\" value=\"" + Text("DMAcc/AppAuth/ClCred0/AAuthSecret") + "\"", wap);

        Install();
        // Unenrol followed by enroll succeeds once, and a second identical run gives 5.
        Assert.Equal(0, Run("/silent /unenrol /enroll " + Enrollment("pass01")));
        Install();
        Assert.Equal(0x05, Run("/silent /unenrol /enroll " + Enrollment("pass01")));
    }
}
