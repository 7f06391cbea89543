// Stand-in for WMI: the providers that WmiAccess reaches, answering from this machine (/proc,
// /etc/group, the drives, Microsoft.Win32.Registry) and keeping what is created through it
// (shares, products, DACLs, put instances) for as long as the process runs.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    internal static class Provider
    {
        private static readonly List<ManagementObject> kept = new List<ManagementObject>();
        private static readonly Dictionary<string, ManagementBaseObject[]> dacls = new Dictionary<string, ManagementBaseObject[]>();

        private static readonly Regex SelectQuery = new Regex(
            @"^\s*select\s+(?<props>.+?)\s+from\s+(?<class>\w+)(\s+where\s+(?<where>.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex AssociatorsQuery = new Regex(
            @"^\s*associators\s+of\s+\{(?<path>[^}]*)\}\s*where\s+assocclass\s*=\s*(?<assoc>\w+)\s*$", RegexOptions.IgnoreCase);

        internal static bool IsThisMachine(string server)
        {
            IPAddress address;
            if (string.IsNullOrEmpty(server) || server == ".") return true;
            if (IPAddress.TryParse(server.Trim('[', ']'), out address)) return IPAddress.IsLoopback(address);
            return new[] { "localhost", Environment.MachineName, Dns.GetHostName() }
                .Any(name => string.Equals(name, server, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsNamespace(string ns)
        {
            // Only root\cimv2, root\default and any name under them are accepted, including
            // subnamespaces that do not exist, whereas WMI has other namespaces, such as root\wmi,
            // and rejects namespaces that are missing.
            return ns == @"root\cimv2" || ns == @"root\default" || ns.StartsWith(@"root\cimv2\") || ns.StartsWith(@"root\default\");
        }

        /// <summary>Splits Class.Key='value' (or "value"); returns the class.</summary>
        internal static string SplitKey(string path, out string key, out string value)
        {
            string text = path ?? string.Empty;
            int dot = text.IndexOf('.'), equals = text.IndexOf('=');
            key = value = null;
            if (dot < 0 || equals < dot) return text.Trim();
            key = text.Substring(dot + 1, equals - dot - 1).Trim();
            value = text.Substring(equals + 1).Trim().Trim('\'', '"');
            return text.Substring(0, dot).Trim();
        }

        internal static string[] ParameterNames(string method)
        {
            // Only Install has a parameter order here, so InvokeMethod(string, object[]) sends no
            // arguments for any other method, whereas System.Management takes the order from the
            // method's definition.
            return method.Equals("Install", StringComparison.OrdinalIgnoreCase) ? new[] { "PackageLocation", "Options", "AllUsers" } : new string[0];
        }

        internal static List<ManagementObject> Query(ManagementScope scope, string wql)
        {
            Match match = AssociatorsQuery.Match(wql);
            if (match.Success) return Associators(scope, match.Groups["path"].Value, match.Groups["assoc"].Value);
            match = SelectQuery.Match(wql);
            if (!match.Success) throw InvalidQuery();
            List<string> names = new List<string>();
            Func<ManagementBaseObject, bool> filter = o => true;
            if (match.Groups["where"].Success) filter = new Condition(match.Groups["where"].Value, names).Parse();
            string[] properties = match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            List<ManagementObject> result = new List<ManagementObject>();
            foreach (ManagementObject o in Instances(scope, match.Groups["class"].Value, names).Where(filter))
            {
                if (properties.Length == 1 && properties[0] == "*")
                {
                    result.Add(o);
                    continue;
                }
                ManagementObject copy = new ManagementObject(o.Scope, o.Path, null) { Source = o };
                foreach (string name in properties)
                {
                    PropertyData property = o.Properties.Find(name);
                    // A selected property that the object lacks comes back null here, whereas WMI
                    // rejects a query that names a property the class does not have.
                    copy.Properties.Add(property?.Name ?? name, property?.Value, property?.Type ?? CimType.None);
                }
                result.Add(copy);
            }
            return result;
        }

        /// <summary>Each logical disk stands on the partition of the same place.</summary>
        private static List<ManagementObject> Associators(ManagementScope scope, string path, string assocClass)
        {
            string key, value;
            string className = SplitKey(path, out key, out value);
            List<ManagementObject> result = new List<ManagementObject>();
            if (!assocClass.Equals("Win32_LogicalDiskToPartition", StringComparison.OrdinalIgnoreCase)) return result;
            bool fromPartition = className.Equals("Win32_DiskPartition", StringComparison.OrdinalIgnoreCase);
            int index = Instances(scope, className, new List<string>()).FindIndex(o => string.Equals(Text(o[key]), value, StringComparison.OrdinalIgnoreCase));
            // Disks and partitions are paired by list position: both lists are built from the same
            // fixed-drive list, so the second logical disk pairs with "Disk #1, Partition #0". WMI
            // follows the actual disk layout instead.
            if (index >= 0) result.Add(Instances(scope, fromPartition ? "Win32_LogicalDisk" : "Win32_DiskPartition", new List<string>())[index]);
            return result;
        }

        /// <summary>The instances of a class; names are the values a query asks Name to equal.</summary>
        internal static List<ManagementObject> Instances(ManagementScope scope, string className, List<string> names)
        {
            List<ManagementObject> list = new List<ManagementObject>();
            Func<ManagementObject> add = () =>
            {
                ManagementObject o = new ManagementObject(scope, new ManagementPath(className), null);
                list.Add(o);
                return o;
            };
            // An unknown class, or any class outside root\cimv2, yields only kept objects,
            // possibly none, whereas WMI reports an invalid class.
            switch (scope.Namespace == @"root\cimv2" ? className.ToLowerInvariant() : string.Empty)
            {
                case "win32_process":
                    AddProcesses(add);
                    break;
                case "win32_directory":
                    // Lists only the existing directories named in Name = '...' terms of the where
                    // clause, so a query without such a term gets no directories, whereas WMI can
                    // enumerate them all.
                    foreach (string name in names.Where(Directory.Exists)) add().Properties.Add("Name", name);
                    break;
                case "win32_operatingsystem":
                    ManagementObject os = add();
                    os.Properties.Add("Caption", Environment.OSVersion.VersionString);
                    os.Properties.Add("Version", Environment.OSVersion.Version.ToString());
                    os.Properties.Add("LastBootUpTime", CimDate(BootTime()), CimType.DateTime);
                    break;
                case "win32_computersystem":
                    ManagementObject computer = add();
                    computer.Properties.Add("Name", Environment.MachineName);
                    computer.Properties.Add("DNSHostName", Dns.GetHostName());
                    break;
                case "win32_processor":
                    add().Properties.Add("AddressWidth", (ushort)(Environment.Is64BitOperatingSystem ? 64 : 32));
                    break;
                case "win32_diskpartition":
                    DriveInfo[] drives = FixedDrives();
                    for (int i = 0; i < drives.Length; i++)
                    {
                        ManagementObject partition = add();
                        string id = string.Format("Disk #{0}, Partition #0", i);
                        partition.Properties.Add("DeviceID", id);
                        partition.Properties.Add("DiskIndex", (uint)i);
                        partition.Properties.Add("Caption", id);
                        partition.Properties.Add("PrimaryPartition", true);
                        partition.Properties.Add("BootPartition", drives[i].Name == "/");
                    }
                    break;
                case "win32_logicaldisk":
                    foreach (DriveInfo drive in FixedDrives()) add().Properties.Add("Name", drive.Name);
                    break;
                case "win32_group":
                    foreach (string[] group in File.ReadAllLines("/etc/group").Select(l => l.Split(':')).Where(f => f.Length > 2))
                    {
                        ManagementObject o = add();
                        o.Properties.Add("Name", group[0]);
                        // The SIDs are built from the group id in /etc/group, with gid 0 given a
                        // fixed SID, rather than read from Windows accounts.
                        o.Properties.Add("SID", group[2] == "0" ? "S-1-5-32-544" : "S-1-22-2-" + group[2]);
                        o.Properties.Add("LocalAccount", true);
                    }
                    break;
            }
            lock (kept)
                list.AddRange(kept.Where(o => o.Scope.Namespace == scope.Namespace && o.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase)));
            return list;
        }

        private static DriveInfo[] FixedDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).ToArray();
        }

        private static void AddProcesses(Func<ManagementObject> add)
        {
            DateTime boot = BootTime();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint id;
                if (!uint.TryParse(Path.GetFileName(dir), out id)) continue;
                try
                {
                    string stat = File.ReadAllText(dir + "/stat");
                    string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    if (fields[0] == "Z") continue; // ended, not yet reaped
                    string name = File.ReadAllText(dir + "/comm").Trim();
                    string commandLine = File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Trim();
                    ManagementObject o = add();
                    o.Properties.Add("Name", name);
                    o.Properties.Add("ProcessId", id);
                    o.Properties.Add("Caption", name);
                    o.Properties.Add("CommandLine", commandLine);
                    // fields[19] is field 22 of /proc/<pid>/stat, the start time in clock ticks
                    // since boot, divided here by 100 ticks per second.
                    o.Properties.Add("CreationDate", CimDate(boot.AddSeconds(long.Parse(fields[19]) / 100.0)), CimType.DateTime);
                }
                catch (IOException) { } // ended while read
            }
        }

        private static DateTime BootTime()
        {
            string line = File.ReadAllLines("/proc/stat").First(l => l.StartsWith("btime "));
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(line.Substring(6))).ToLocalTime();
        }

        private static string CimDate(DateTime date)
        {
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
        }

        private static string Text(object value)
        {
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static ManagementBaseObject Invoke(ManagementObject target, string method, ManagementBaseObject inParams)
        {
            ManagementBaseObject outParams = new ManagementBaseObject();
            string key, value;
            string className = SplitKey(target.Path.RelativePath, out key, out value);
            uint result = Run(target, className.ToLowerInvariant() + "." + method.ToLowerInvariant(), value, inParams, outParams);
            outParams.Properties.Add("ReturnValue", result);
            return outParams;
        }

        private static uint Run(ManagementObject target, string call, string keyValue, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            switch (call)
            {
                case "stdregprov.getstringvalue":
                case "stdregprov.getmultistringvalue":
                case "stdregprov.getdwordvalue":
                    using (RegistryKey key = Hive(inParams["hDefKey"]).OpenSubKey((string)inParams["sSubKeyName"]))
                    {
                        object data = key?.GetValue((string)inParams["sValueName"]);
                        if (data == null) return 2; // not found
                        if (call == "stdregprov.getdwordvalue") outParams["uValue"] = data is int ? (uint)(int)data : data;
                        else outParams["sValue"] = data;
                        return 0;
                    }
                case "stdregprov.setstringvalue":
                    using (RegistryKey key = Hive(inParams["hDefKey"]).CreateSubKey((string)inParams["sSubKeyName"]))
                        key.SetValue((string)inParams["sValueName"], (string)inParams["sValue"]);
                    return 0;
                case "win32_process.create":
                    Match command = Regex.Match(((string)inParams["CommandLine"] ?? string.Empty).Trim(), "^(\"(?<file>[^\"]*)\"|(?<file>\\S+))\\s*(?<args>.*)$");
                    try
                    {
                        using (Process process = Process.Start(new ProcessStartInfo(command.Groups["file"].Value, command.Groups["args"].Value) { UseShellExecute = false }))
                            outParams["ProcessId"] = (uint)process.Id;
                        return 0;
                    }
                    catch (Win32Exception e)
                    {
                        return e.NativeErrorCode == 2 ? 9u : 8u; // path not found, unknown failure
                    }
                case "win32_share.create":
                    string name = (string)inParams["Name"], path = (string)inParams["Path"];
                    if (!Directory.Exists(path)) return 24; // unknown directory
                    if (Instances(target.Scope, "Win32_Share", new List<string>()).Any(o => string.Equals((string)o["Name"], name, StringComparison.OrdinalIgnoreCase)))
                        return 22; // duplicate share
                    if (inParams["Access"] is ManagementClass) return 21; // invalid parameter: a class, not a descriptor
                    ManagementObject share = new ManagementObject(target.Scope, new ManagementPath("Win32_Share"), null);
                    share.Properties.Add("Name", name);
                    share.Properties.Add("Path", path);
                    share.Properties.Add("Type", Convert.ToUInt32(inParams["Type"]));
                    share.Properties.Add("Access", inParams["Access"], CimType.Object);
                    Put(share);
                    return 0;
                case "win32_product.install":
                    string package = (string)inParams["PackageLocation"];
                    try
                    {
                        File.OpenRead(package).Dispose();
                    }
                    catch (Exception)
                    {
                        return 1619; // package could not be opened
                    }
                    // No installer runs: once the package file opens, a product entry is only
                    // recorded in memory.
                    ManagementObject product = new ManagementObject(target.Scope, new ManagementPath("Win32_Product"), null);
                    product.Properties.Add("Name", Path.GetFileNameWithoutExtension(package));
                    product.Properties.Add("PackageLocation", package);
                    product.Properties.Add("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                    Put(product);
                    return 0;
                case "win32_logicalfilesecuritysetting.getsecuritydescriptor":
                    ManagementBaseObject descriptor = new ManagementBaseObject();
                    descriptor.Properties.Add("DACL", Dacl(keyValue).Clone());
                    outParams["Descriptor"] = descriptor;
                    return 0;
                case "win32_logicalfilesecuritysetting.setsecuritydescriptor":
                    Dacl(keyValue);
                    // The DACL is stored only in memory, and the file's real permissions are left
                    // unchanged.
                    lock (dacls)
                        dacls[keyValue] = ((Array)((ManagementBaseObject)inParams["Descriptor"])["Dacl"]).Cast<ManagementBaseObject>().ToArray();
                    return 0;
                default:
                    throw new COMException("Method not implemented: " + call, unchecked((int)0x80041055));
            }
        }

        private static RegistryKey Hive(object hDefKey)
        {
            switch (Convert.ToUInt32(hDefKey))
            {
                case 0x80000002: return Registry.LocalMachine;
                case 0x80000003: return Registry.Users;
                // Only these two hives are handled, whereas StdRegProv also accepts others such as
                // the current user's hive.
                default: throw new COMException("Invalid parameter", unchecked((int)0x80041008));
            }
        }

        /// <summary>A file's DACL; an existing file starts with the current user's full control.</summary>
        private static ManagementBaseObject[] Dacl(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path)) throw new COMException("Not found", unchecked((int)0x80041002));
            lock (dacls)
            {
                ManagementBaseObject[] dacl;
                if (dacls.TryGetValue(path, out dacl)) return dacl;
                // The starting ACE is built here rather than read from the file's actual
                // permissions.
                ManagementBaseObject trustee = new ManagementBaseObject(), ace = new ManagementBaseObject();
                trustee.Properties.Add("Name", Environment.UserName);
                ace.Properties.Add("Trustee", trustee);
                ace.Properties.Add("AccessMask", 0x1F01FFu);
                ace.Properties.Add("AceFlags", 0u);
                ace.Properties.Add("AceType", 0u);
                return dacls[path] = new[] { ace };
            }
        }

        internal static void Put(ManagementObject o)
        {
            lock (kept)
                if (!kept.Contains(o)) kept.Add(o);
        }

        internal static void Delete(ManagementObject o)
        {
            lock (kept) kept.Remove(o);
        }

        private static COMException InvalidQuery()
        {
            return new COMException("Invalid query", unchecked((int)0x80041017));
        }

        /// <summary>A WQL where clause: Property = literal, AND, OR and brackets.</summary>
        private sealed class Condition
        {
            private static readonly Regex Token = new Regex(@"\G\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|[\w.\-]+|=|\(|\))");
            private readonly List<string> tokens = new List<string>();
            private readonly List<string> names;
            private int at;

            internal Condition(string text, List<string> names)
            {
                this.names = names;
                int end = 0;
                for (Match match = Token.Match(text); match.Success; match = match.NextMatch())
                {
                    tokens.Add(match.Groups[1].Value);
                    end = match.Index + match.Length;
                }
                if (text.Substring(end).Trim().Length > 0) throw InvalidQuery();
            }

            internal Func<ManagementBaseObject, bool> Parse()
            {
                Func<ManagementBaseObject, bool> condition = Or();
                if (at != tokens.Count) throw InvalidQuery();
                return condition;
            }

            private Func<ManagementBaseObject, bool> Or()
            {
                Func<ManagementBaseObject, bool> left = And();
                while (Next("OR"))
                {
                    Func<ManagementBaseObject, bool> first = left, second = And();
                    left = o => first(o) || second(o);
                }
                return left;
            }

            private Func<ManagementBaseObject, bool> And()
            {
                Func<ManagementBaseObject, bool> left = Term();
                while (Next("AND"))
                {
                    Func<ManagementBaseObject, bool> first = left, second = Term();
                    left = o => first(o) && second(o);
                }
                return left;
            }

            private Func<ManagementBaseObject, bool> Term()
            {
                if (Next("("))
                {
                    Func<ManagementBaseObject, bool> inner = Or();
                    if (!Next(")")) throw InvalidQuery();
                    return inner;
                }
                string property = Take();
                // Any operator other than = fails as an invalid query, although WQL also has <>,
                // <, >, LIKE, NOT and IS NULL.
                if (!Next("=")) throw InvalidQuery();
                string literal = Take();
                if (literal[0] == '\'' || literal[0] == '"') literal = Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1");
                if (property.Equals("Name", StringComparison.OrdinalIgnoreCase)) names.Add(literal);
                return o => string.Equals(Text(o.Properties.Find(property)?.Value), literal, StringComparison.OrdinalIgnoreCase);
            }

            private bool Next(string word)
            {
                if (at >= tokens.Count || !tokens[at].Equals(word, StringComparison.OrdinalIgnoreCase)) return false;
                at++;
                return true;
            }

            private string Take()
            {
                if (at >= tokens.Count) throw InvalidQuery();
                return tokens[at++];
            }
        }
    }
}
