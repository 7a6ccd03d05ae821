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

    /// <summary>A new folder with the MO nodes laid out by the seed.</summary>
    public static string SeedMo(string folder)
    {
        Directory.CreateDirectory(folder);
        Run("sh", Path.Combine(Root, "stubs/ole32/mo-seed.sh") + " " + folder, out _, out _);
        return folder;
    }
}
