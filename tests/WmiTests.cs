/*
 * Tests WmiAccess against this machine, both as a local connection and as a credentialed
 * connection to 127.0.0.1. The areas covered are the management, registry and SR namespaces, WQL
 * queries turned into DataTables, registry reads and writes, processes, CMD-driven directory work,
 * shares, MSI installs, file DACLs and the SR properties instance. The static constructor creates
 * Machine.Root first, and touching Machine sets the registry path under it. Effects that may lag
 * are polled with Eventually.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using MivoVik;
using Xunit;

public class WmiTests
{
    /// <summary>
    /// A key under HKLM that the tests write both directly and through WMI.
    /// </summary>
    const string Key = @"SOFTWARE\AdminToolsTests";
    /// <summary>
    /// xUnit makes a new class instance for each test, so both connections are opened afresh every
    /// time.
    /// </summary>
    readonly WmiAccess local = new WmiAccess();
    readonly WmiAccess remote = new WmiAccess(new ConnectionInfo { Address = "127.0.0.1", UserName = "admin", Password = "secret", Domain = "LAB" });

    static WmiTests()
    {
        Directory.CreateDirectory(Machine.Root); // the tests' registry first
    }

    static bool Eventually(Func<bool> condition)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, then asks once more so the final
        // state decides the result.
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    [Fact]
    public void ConnectsToEachNamespaceLocallyAndOverLoopback()
    {
        Assert.True(local.IsManagementConnected && local.IsRegScopeConnected && local.IsSrScopeConnected);
        Assert.True(remote.IsManagementConnected && remote.IsRegScopeConnected && remote.IsSrScopeConnected);
        // The reserved .invalid domain never resolves; the test expects a false flag rather than
        // an exception.
        Assert.False(new WmiAccess(new ConnectionInfo { Address = "server.invalid" }).IsManagementConnected);
    }

    [Fact]
    public void QueriesClassesIntoTables()
    {
        Assert.Equal(Dns.GetHostName(), local.GetServerName());
        Assert.Equal(Environment.Is64BitOperatingSystem, local.Is64BitPlatform());
        Assert.Equal(Environment.OSVersion.Version.ToString(), local.GetInstanceParam("Win32_OperatingSystem", "Version"));

        Process self = Process.GetCurrentProcess();
        // The OR branch matches no process, so exactly one row is expected, with columns in
        // select-list order.
        DataTable table = remote.PerformQuery("Select ProcessId, CreationDate From Win32_Process Where ProcessId = " + self.Id + " OR (Name = 'none' AND ProcessId = 1)");
        Assert.Equal(new[] { "ProcessId", "CreationDate" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        // CreationDate is expected to arrive converted to DateTime, within two seconds of the
        // process's own start time.
        Assert.Equal(typeof(DateTime), table.Columns["CreationDate"].DataType);
        Assert.InRange(((DateTime)table.Rows.Cast<DataRow>().Single()["CreationDate"] - self.StartTime).TotalSeconds, -2, 2);

        DataTable partitions = local.PerformQuery("Select * From Win32_DiskPartition");
        DataTable disks = local.GetDisksConnections(partitions);
        Assert.Equal(partitions.Rows.Count, disks.Rows.Count);
        // One disk row per partition, and the root partition is expected to report / as its drive
        // letter.
        Assert.Contains("/", disks.Rows.Cast<DataRow>().Select(r => r["DriveLetter"]));
    }

    [Fact]
    public void ReadsAndWritesTheRegistry()
    {
        string text = null;
        uint number = 0;
        string[] lines = null;
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
        {
            // Writes a DWORD and a multi-string directly, so the typed WMI readers below have
            // values of other types to read.
            key.SetValue("Number", 7);
            key.SetValue("Lines", new[] { "a", "b" });
        }
        Assert.True(remote.SetRegString(WmiAccess.HKEY_LOCAL_MACHINE, Key, "Text", "value"));
        Assert.True(local.GetRegString(WmiAccess.HKEY_LOCAL_MACHINE, Key, "Text", ref text));
        Assert.Equal("value", text);
        Assert.True(local.GetRegDWORD(WmiAccess.HKEY_LOCAL_MACHINE, Key, "Number", ref number));
        Assert.Equal(7u, number);
        Assert.True(local.GetRegMultiString(WmiAccess.HKEY_LOCAL_MACHINE, Key, "Lines", ref lines));
        Assert.Equal(new[] { "a", "b" }, lines);
        // A missing value still returns true, with the text set to empty.
        Assert.True(local.GetRegString(WmiAccess.HKEY_LOCAL_MACHINE, Key, "Missing", ref text));
        Assert.Equal(string.Empty, text);
        // Reading a value of the wrong type returns false in both directions.
        Assert.False(local.GetRegString(WmiAccess.HKEY_LOCAL_MACHINE, Key, "Number", ref text));
        Assert.False(local.GetRegDWORD(WmiAccess.HKEY_LOCAL_MACHINE, Key, "Text", ref number));
    }

    [Fact]
    public void RunsProcessesAndTellsWhetherTheyRun()
    {
        string sleeper = Path.Combine(Machine.NewDir("w4"), "wmisleeper");
        // A copy of sleep under a unique name lets the lookup by name find only this process.
        File.Copy("/bin/sleep", sleeper);
        string error;
        foreach (WmiAccess wmi in new[] { local, remote })
        {
            // RunProcess returns the new process id, or 0 on failure, as the missing file below
            // shows.
            uint id = wmi.RunProcess(sleeper, "1");
            Assert.NotEqual(0u, id);
            Assert.True(wmi.IsProcessRunning(id, out error));
            Assert.True(wmi.IsProcessRunning("wmisleeper", out error));
            // Sleeping one second, the process ends on its own, and Eventually waits for that.
            Assert.True(Eventually(() => !wmi.IsProcessRunning(id, out error)));
            Assert.False(wmi.IsProcessRunning("wmisleeper", out error));
            Assert.Equal(0u, wmi.RunProcess(sleeper + ".missing"));
        }
    }

    [Fact]
    public void CreatesChecksAndDeletesDirectories()
    {
        string systemRoot = Machine.NewDir("windows");
        File.Copy(Path.Combine(Machine.Bin, "CMD.exe"), Path.Combine(Directory.CreateDirectory(Path.Combine(systemRoot, "system32")).FullName, "CMD.exe"));
        // Puts the CMD.exe from the output folder under system32 of a new root, and points
        // SystemRoot there; that program runs MD and RD on this file system.
        Assert.True(local.SetRegString(WmiAccess.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "SystemRoot", systemRoot));
        // The space in the name checks that the path survives the command line; CMD.exe strips
        // quotes before matching.
        string dir = Path.Combine(Machine.Root, "w5 new dir");
        local.CreateDirectory(dir, "");
        Assert.True(Directory.Exists(dir));
        Assert.True(local.CheckDirectory(dir));
        File.WriteAllText(Path.Combine(dir, "file"), "x");
        // The folder holds a file, so the delete succeeds only if the RD sent carries /S.
        new WmiAccess().DeleteDirectory(dir, "");
        Assert.True(Eventually(() => !local.CheckDirectory(dir)));
    }

    [Fact]
    public void SharesAFolderForTheAdministrators()
    {
        string name = "share" + Guid.NewGuid().ToString("N").Substring(0, 6), dir = Machine.NewDir("w6");
        // The group with id 0 in /etc/group supplies the name expected as the share's trustee.
        string admins = File.ReadAllLines("/etc/group").Select(l => l.Split(':')).First(f => f[2] == "0")[0];
        local.CreateShare(dir, name);
        DataRow share = local.PerformQuery("Select * From win32_share Where Name = '" + name + "'").Rows.Cast<DataRow>().Single();
        Assert.Equal(dir, share["Path"]);
        // Takes the first entry of the share's DACL.
        ManagementBaseObject ace = (ManagementBaseObject)((Array)((ManagementBaseObject)share["Access"])["Dacl"]).GetValue(0);
        Assert.Equal(admins, ((ManagementBaseObject)ace["Trustee"])["Name"]);
        Assert.Equal(0x1F01FF, ace["AccessMask"]);
        // Creating the same share name twice is expected to throw SystemException.
        Assert.Throws<SystemException>(() => local.CreateShare(dir, name));
        local.RemoveShare(name);
        Assert.Equal(0, local.PerformQuery("Select * From win32_share Where Name = '" + name + "'").Rows.Count);
    }

    [Fact]
    public void InstallsAnMsiPackage()
    {
        string package = Path.Combine(Machine.NewDir("w7"), "Agent.msi");
        File.WriteAllText(package, "msi");
        Assert.True(remote.InstallMSI(package));
        // The package holds only three letters of text; the test expects its file name without
        // extension as the installed product's name.
        Assert.Equal("Agent", remote.GetInstanceParam("Win32_Product", "Name"));
        Assert.False(remote.InstallMSI(package + ".missing"));
    }

    [Fact]
    public void ReadsAndChangesAFilesDacl()
    {
        string file = Path.Combine(Machine.NewDir("w8"), "settings.ini");
        File.WriteAllText(file, "x");
        DataRow entry = local.GetDACLTable(file).Rows[0];
        // A new file is expected to have one entry: the current user with the mask as a decimal
        // string.
        Assert.Equal(new object[] { Environment.UserName, (0x1F01FF).ToString() }, entry.ItemArray);
        ManagementObject setting = new ManagementObject(new ManagementScope(WmiAccess.WMICimV2Namespace), new ManagementPath("Win32_LogicalFileSecuritySetting.Path='" + file + "'"), null);
        ManagementBaseObject descriptor = (ManagementBaseObject)setting.InvokeMethod("GetSecurityDescriptor", null, null)["Descriptor"];
        // Duplicating the first entry gives the DACL two rows before ChangeFilePermisions runs.
        descriptor["Dacl"] = new[] { ((Array)descriptor["Dacl"]).GetValue(0), ((Array)descriptor["Dacl"]).GetValue(0) };
        ManagementBaseObject parameters = setting.GetMethodParameters("SetSecurityDescriptor");
        parameters["Descriptor"] = descriptor;
        setting.InvokeMethod("SetSecurityDescriptor", parameters, null);
        Assert.Equal(2, local.GetDACLTable(file).Rows.Count);
        local.ChangeFilePermisions(file, "backup", 0x1200A9);
        DataTable dacl = local.GetDACLTable(file);
        // ChangeFilePermisions is expected to replace the whole DACL with the single backup entry,
        // not add to it.
        Assert.Equal(1, dacl.Rows.Count);
        Assert.Equal(new object[] { "backup", (0x1200A9).ToString() }, dacl.Rows[0].ItemArray);
        // A missing file yields null rather than an empty table.
        Assert.Null(local.GetDACLTable(file + ".missing"));
    }

    [Fact]
    public void FindsTheSrProvidersSingleInstance()
    {
        Assert.Null(local.FindClassSingleInstance());
        Assert.False(local.IsSrInstanced);
        // Creates and stores an SR properties instance through the local connection's SR scope.
        ManagementObject instance = new ManagementClass(local.managementSrScop, new ManagementPath(WmiAccess.SRPropertiesClassName), null).CreateInstance();
        instance["Version"] = "1.0";
        instance.Put();
        // The lookup is expected to hand back the very object just stored.
        Assert.Same(instance, local.FindClassSingleInstance());
        Assert.True(remote.IsSrInstanced);
        Assert.Equal("1.0", remote.SrManagementObj["Version"]);
    }
}
