using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Repo
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    public static string Output(string project, string file)
    {
        return Path.Combine(Root, project, "bin/Debug/net48", file);
    }

    /// <summary>Runs a command to its end; returns the exit code, with standard output and error.</summary>
    public static int Run(string command, string arguments, out string stdout, out string stderr, params string[] environment)
    {
        var info = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        for (int i = 0; i < environment.Length; i += 2)
            info.EnvironmentVariables[environment[i]] = environment[i + 1];
        using (var process = Process.Start(info))
        {
            var error = process.StandardError.ReadToEndAsync();
            stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            stderr = error.Result;
            return process.ExitCode;
        }
    }

    /// <summary>CommonApplicationData\lanvara\MomClient as Mono has it: MomClientS's settings and MO store.</summary>
    public const string MomClient = "/usr/share/lanvara/MomClient";

    /// <summary>Empties MomClient's folder, then lays out the MO store from the seed.</summary>
    public static void ResetMomClient()
    {
        if (Directory.Exists(MomClient))
            Directory.Delete(MomClient, true);
        Directory.CreateDirectory(MomClient + "/MoRoot");
        SeedMo(MomClient + "/MoRoot.stg");
    }

    /// <summary>The value stored in an MO node, a path with '/'.</summary>
    public static byte[] MoValue(string node)
    {
        return File.ReadAllBytes(MomClient + "/MoRoot.stg/" + node + "/__Value__");
    }

    /// <summary>A new folder with the MO nodes laid out by the seed.</summary>
    public static string SeedMo(string folder)
    {
        Directory.CreateDirectory(folder);
        Run("sh", Path.Combine(Root, "stubs/ole32/mo-seed.sh") + " " + folder, out _, out _);
        return folder;
    }
}
