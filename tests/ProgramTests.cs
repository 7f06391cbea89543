/*
 * Runs CleanInstallerCache and SoftwareCleanup as child processes through Machine.Run. Each test
 * uses a new folder that the child receives as windir. The tests judge the programs by exit code,
 * the folders left on disk and the log text. Cache and Software build the inputs: patch-cache
 * version folders, or a HotFixes tree with back-dated folders, a FreeSpaceValidation.xml and a
 * PlatformText registry value. SRMessenger's private Main runs on its own STA thread, and the test
 * reads the shown text from the open form.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class ProgramTests
{
    static string Cache(string windir, string kind, string folder)
    {
        return Directory.CreateDirectory(Path.Combine(windir, "Installer", "$PatchCache$", kind, folder)).FullName;
    }

    [Fact]
    public void DeletesTheCacheFoldersOfTheVersions()
    {
        string windir = Machine.NewDir("c1");
        // The default run is expected to delete managed 11.0.50727 and unmanaged 15.2.3, but keep
        // managed 12.0.1.
        string old = Cache(windir, "managed", "11.0.50727"), kept = Cache(windir, "managed", "12.0.1"), unmanaged = Cache(windir, "unmanaged", "15.2.3");
        // The forward slash nests sub inside the 11.0.50727 folder on this file system.
        string readOnly = Path.Combine(Cache(windir, "managed", @"11.0.50727/sub"), "patch.msp");
        File.WriteAllText(readOnly, "x");
        // A read-only file inside a folder that must go checks that deletion gets past the
        // attribute.
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        string log = Path.Combine(windir, "clean.log");

        // The windir variable leads the child to this test's cache. The /log option names the file
        // checked below.
        Assert.Equal(0, Machine.Run("CleanInstallerCache.exe", "/log \"" + log + "\"", windir, "windir=" + windir));
        Assert.False(Directory.Exists(old));
        Assert.False(Directory.Exists(unmanaged));
        Assert.True(Directory.Exists(kept));
        Assert.Contains("Finished successfully", File.ReadAllText(log));

        string otherKind = Cache(windir, "unmanaged", "12.0.2"), otherVersion = Cache(windir, "managed", "14.0.1");
        // Limits deletion to managed folders matching 12.0., so the unmanaged 12.0.2 and the
        // managed 14.0.1 stay.
        Assert.Equal(0, Machine.Run("CleanInstallerCache.exe", "/type Managed /version 12.0.;", windir, "windir=" + windir));
        Assert.False(Directory.Exists(kept));
        Assert.True(Directory.Exists(otherKind));
        Assert.True(Directory.Exists(otherVersion));
    }

    [Fact]
    public void UsageAndAMissingValueExitWithOne()
    {
        string windir = Machine.NewDir("c2");
        string folder = Cache(windir, "managed", "11.0.1");
        Assert.Equal(1, Machine.Run("CleanInstallerCache.exe", "/?", windir, "windir=" + windir));
        // Both the usage request and /version without a value are expected to exit 1 before
        // touching the cache, so the folder survives.
        Assert.Equal(1, Machine.Run("CleanInstallerCache.exe", "/version", windir, "windir=" + windir));
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void ShowsTheServerReadinessMessage()
    {
        // Main is private and static, hence the NonPublic lookup; Assembly.Load finds SRMessenger
        // by name in the output folder.
        MethodInfo main = Assembly.Load("SRMessenger").GetType("SRMessenger.Messenger").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        Thread ui = new Thread(() => main.Invoke(null, new object[] { new[] { "Admin", "disk", "full" } }));
        // WinForms needs a single-threaded apartment. The Join below expects Main to return once
        // the form closes.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Form box = null;
        // Polls up to 300 times at 100 ms, about 30 seconds, for the first visible open form.
        for (int i = 0; i < 300 && box == null; i++)
        {
            Thread.Sleep(100);
            box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
        }
        Assert.NotNull(box);
        Assert.Equal("Server Readiness Message", box.Text);
        // The first argument becomes the sender; the remaining words form the text, each followed
        // by a space.
        Assert.Equal("Message From: Admin\ndisk full ", box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
        // The form belongs to the ui thread, so Close must run there through Invoke.
        box.Invoke(new Action(box.Close));
        Assert.True(ui.Join(10000));
    }

    /// <summary>
    /// Each age N gives HotFixes\fixN, holding one file, with its write time N days back. The XML
    /// carries the retain days, the minimum GB and any validation entries, which are matched
    /// against the registry's PlatformText value Std.
    /// </summary>
    static string Software(string retainDays, string minGb, string validation, params int[] ages)
    {
        string dir = Machine.NewDir("sw");
        Directory.CreateDirectory(Path.Combine(dir, "Temp"));
        foreach (int age in ages)
        {
            string folder = Directory.CreateDirectory(Path.Combine(dir, "HotFixes", "fix" + age)).FullName;
            File.WriteAllText(Path.Combine(folder, "fix.msp"), "x");
            Directory.SetLastWriteTime(folder, DateTime.Now.AddDays(-age));
        }
        File.WriteAllText(Path.Combine(dir, "FreeSpaceValidation.xml"), "<Prerequisite><Cleanup><RetainDays>" + retainDays + "</RetainDays><MinGB>" + minGb
            + "</MinGB></Cleanup>" + validation + "</Prerequisite>");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\wow6432node\Impact360\install"))
            key.SetValue("PlatformText", "Std");
        return dir;
    }

    static int RunCleanup(string dir)
    {
        return Machine.Run("SoftwareCleanup.exe", "", dir, "windir=" + dir, "IMPACT360SOFTWAREDIR=" + dir + "/");
    }

    static string Validation(string platforms, string gb)
    {
        return "<Validation><Platforms>" + platforms + "</Platforms><FreeSpaceGB>" + gb + "</FreeSpaceGB></Validation>";
    }

    [Fact]
    public void DeletesTheOldestHotFixesUntilRetainDaysOrMinGb()
    {
        // RetainDays 10 with an unreachable MinGB: fix100 and fix50, older than ten days, are
        // deleted, and fix1 stays inside the window.
        string dir = Software("10", "1000000", Validation("Std", "0"), 100, 50, 1);
        Assert.Equal(0, RunCleanup(dir));
        Assert.Equal(new[] { "fix1" }, Directory.GetDirectories(Path.Combine(dir, "HotFixes")).Select(Path.GetFileName));
        string log = File.ReadAllText(Path.Combine(dir, "Temp", "SoftwareCleanup.log"));
        Assert.Contains("Reached threshold of 10 days", log);
        Assert.Contains("Cleanup finished successfully", log);

        // A MinGB of 0 is already met, so even the 100-day-old fix stays.
        dir = Software("10", "0", Validation("Std", "0"), 100);
        Assert.Equal(0, RunCleanup(dir));
        Assert.True(Directory.Exists(Path.Combine(dir, "HotFixes", "fix100")));
        Assert.Contains("Reached threshold of 0 GB", File.ReadAllText(Path.Combine(dir, "Temp", "SoftwareCleanup.log")));
    }

    [Fact]
    public void TooLittleFreeSpaceForThePlatformExitsWithMinusOne()
    {
        // Only the Lite,Std entry names platform Std, and its 1000000 GB requirement fails the
        // run; the Other entry's 0 is not applied.
        string dir = Software("10", "0", Validation("Other", "0") + Validation("Lite,Std", "1000000"));
        Assert.Equal(255, RunCleanup(dir)); // -1 as a Unix exit status
        Assert.Contains("does not meet the 1000000 GB minimum requirement", File.ReadAllText(Path.Combine(dir, "Temp", "SoftwareCleanup.log")));
    }
}
