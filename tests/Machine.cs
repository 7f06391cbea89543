using System;
using System.Diagnostics;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests' own registry, event log and folders, set before their first use, and the programs
/// run under mono as a user runs them.
/// </summary>
static class Machine
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "admintools-tests-" + Process.GetCurrentProcess().Id);

    static Machine()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
    }

    public static string NewDir(string name)
    {
        return Directory.CreateDirectory(Path.Combine(Root, name + Guid.NewGuid().ToString("N").Substring(0, 6))).FullName;
    }

    /// <summary>Runs a program of the output folder under mono; env holds NAME=value pairs.</summary>
    public static int Run(string program, string arguments, string workingDirectory, params string[] env)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" " + arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true
        };
        foreach (string pair in env) info.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
        using (Process process = Process.Start(info))
        {
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
