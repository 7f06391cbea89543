using System;
using System.Management;
using System.Diagnostics;
using System.Data;
using System.ServiceProcess;
using System.IO;
using System.Globalization;
using System.Collections;
using System.Windows.Forms;
using System.Security.Principal;

namespace MivoVik
{
    /// <summary>
    /// Provide WMI access functions 
    /// </summary>
    public class WmiAccess
    {
        #region Public Const variables

        public const string WMICimV2Namespace = @"root\CIMV2";
        public const string WMIDefaultNamespace = @"root\default";
        public const string WMISrNamespace = @"root\default\SR";

        public const string SRPropertiesClassName = "WMISRPropertiesClass";
        public const string SRComponentClassName = "WmiComponentProperties";
        public const string SRActionsClassName = "SRActions";

        public const string ServiceClassName = "WIN32_Service";
        public const string ProcessClassName = "Win32_Process";
        public const string DirectoryClassName = "Win32_Directory";
        public const string WMIProductClassName = "WIN32_Product";

        /// <summary>
        /// Predefined registry root handles passed as StdRegProv's hDefKey argument by GetReg and
        /// SetReg.
        /// </summary>
        public const uint HKEY_LOCAL_MACHINE = 0x80000002;
        public const uint HKEY_USERS = 0x80000003;

        public const string ComputerSystemClassName = "WIN32_ComputerSystem";

        private const string RegistryPath = "StdRegProv";
        private const string OperatingSystemClass = "Win32_OperatingSystem";

        private const uint CONNECT_WMI_RETRY = 10;

        #endregion
        #region Private  variables

        /// <summary>
        /// Describes the target host and credentials; CreateScope reads it, so it must be set
        /// before any scope is built.
        /// </summary>
        private ConnectionInfo connectionInfo = null;

        private ManagementScope managementScope = null;
        private ManagementScope managementRegScop = null;
        /// <summary>
        /// Public, unlike the other two scopes. The second constructor leaves it null, and
        /// ConnectSr then creates it on first use.
        /// </summary>
        public ManagementScope managementSrScop = null;

        /// <summary>
        /// These flags only cache the last connect result. The getters below also check the scope's
        /// own IsConnected, so a dropped connection is retried even while a flag is still true.
        /// </summary>
        private bool isManagementConnected = false;
        private bool isRegScopConnected = false;
        private bool isSrScopConnected = false;
        private bool isSrInstanced = false;
        /// <summary>
        /// First SR provider instance found by FindClassSingleInstance; it is only meaningful while
        /// isSrInstanced is true.
        /// </summary>
        private ManagementObject srManagmentObj = null;

        #endregion
        #region Public properties

        public ConnectionInfo ConnectionInfo
        {
            get
            {
                return this.connectionInfo;
            }
        }

        /// <summary>
        /// Reading this property can open a network connection: if the scope is null, the flag is
        /// false or the scope reports disconnected, ConnectWin32 runs and its result is stored. The
        /// setter only overwrites the flag and never connects.
        /// </summary>
        public bool IsManagementConnected
        {
            get
            {
                // When managementScope is null, ConnectWin32 throws a NullReferenceException
                // inside its try; the catch turns that into false, so the getter reports not
                // connected.
                if (!((this.managementScope != null) && this.isManagementConnected && (this.managementScope.IsConnected))) this.isManagementConnected = ConnectWin32();
                return this.isManagementConnected;
            }

            set { this.isManagementConnected = value; }
        }

        public bool IsRegScopeConnected
        {
            get
            {
                if (!((this.managementRegScop != null) && this.isRegScopConnected && (this.managementRegScop.IsConnected))) this.isRegScopConnected = ConnectReg();
                return this.isRegScopConnected;
            }
            set { this.isRegScopConnected = value; }
        }

        public bool IsSrScopeConnected
        {
            get
            {
                if (!((this.managementSrScop != null) && (this.isSrScopConnected) && (this.managementSrScop.IsConnected))) this.isSrScopConnected = ConnectSr();
                return this.isSrScopConnected;
            }
            set { this.isSrScopConnected = value; }
        }

        /// <summary>
        /// Each read while no instance has been found runs FindClassSingleInstance again, which may
        /// connect the SR scope and enumerate its instances. Once an instance is found, later reads
        /// return the cached result.
        /// </summary>
        public bool IsSrInstanced
        {
            get
            {
                if (!this.isSrInstanced) this.srManagmentObj = this.FindClassSingleInstance();
                return this.isSrInstanced;
            }
        }

        /// <summary>
        /// Returns null when no SR instance can be found; every access goes through IsSrInstanced
        /// and so may trigger a lookup.
        /// </summary>
        public ManagementObject SrManagementObj
        {
            get
            {
                return (this.IsSrInstanced) ? this.srManagmentObj : null;
            }
        }
        
        #endregion 
        #region Constructors

        /// <summary>
        /// Uses a default ConnectionInfo, and builds all three scopes at once from it.
        /// </summary>
        public WmiAccess()
        {
            this.connectionInfo = new ConnectionInfo();
            this.managementScope = this.CreateScope(WMICimV2Namespace);
            this.managementRegScop = this.CreateScope(WMIDefaultNamespace);
            this.managementSrScop = this.CreateScope(WMISrNamespace);                
        }

        /// <summary>
        /// The SR scope is not created here; ConnectSr builds it on first use. The three
        /// assignments go through the property setters, so they only reset flags and make no
        /// connection attempt.
        /// </summary>
        public WmiAccess(ConnectionInfo info)
        {
            this.connectionInfo = info;
            this.managementScope = this.CreateScope(WMICimV2Namespace);
            this.managementRegScop = this.CreateScope(WMIDefaultNamespace);
            this.IsManagementConnected = false;
            this.IsRegScopeConnected = false;
            this.IsSrScopeConnected = false;
        }
        #endregion  
        #region Private methods

       
        /// <summary>
        /// Creates the SR scope on demand when it is missing, then connects. The failure is logged
        /// as an error and reported as false, never thrown.
        /// </summary>
        private bool ConnectSr()
        {
            try
            {
                if (this.managementSrScop == null) this.managementSrScop = this.CreateScope(WMISrNamespace);
                this.managementSrScop.Connect();
                Logger.Info(string.Format(@"WMI connection SR class was established to : {0}", this.ConnectionInfo.Address));
                this.isSrScopConnected = true;
                return true;
            }
            catch (Exception e)
            {
                this.isSrScopConnected = false;
                Logger.Error(string.Format(@"Exception connecting WMI SR class on {0}", this.ConnectionInfo.Address), e);
                return false;
            }
        }
       
        /// <summary>
        /// Unlike ConnectSr, this method does not recreate a missing scope. A Connect failure is
        /// logged only as a warning with the exception message.
        /// </summary>
        private bool ConnectWin32()
        {
            try
            {
                this.managementScope.Connect();
                Logger.Info(string.Format(@"WMI connection Win32 class was established to : {0}", this.ConnectionInfo.Address));
                this.isManagementConnected = true;
                return true;
            }
            catch (Exception e)
            {
                this.isManagementConnected = false;
                Logger.Warn(string.Format(@"Exception connecting WMI Win32 class on {0} : {1}", this.ConnectionInfo.Address, e.Message));
                return false;
            }
        }

        private bool ConnectReg()
        {
            try
            {
                this.managementRegScop.Connect();
                Logger.Info(string.Format(@"WMI connection Reg class was established to : {0}", this.ConnectionInfo.Address));
                this.isRegScopConnected = true;
                return true;
            }
            catch (Exception e)
            {
                this.isRegScopConnected = false;
                Logger.Error(string.Format(@"Exception connecting WMI Default class on {0}", this.ConnectionInfo.Address), e);
                return false;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the scope cannot be built. The connect methods
        /// then fail on the null scope and report false through their catch.
        /// </summary>
        private ManagementScope CreateScope(string nameSpace)
        {
            try
            {
                // A local target gets a namespace-only scope with no ConnectionOptions, so it runs
                // under the current process identity.
                if (this.connectionInfo.IsLocalHost)
                {
                    Logger.Debug(string.Format(@"Creating Managment Scope: {0} on IP={1}", nameSpace, this.ConnectionInfo.Address));
                    return (new ManagementScope(nameSpace));
                }
                else
                {

                    Logger.Debug(string.Format(@"Creating Managment Scope: {0} on IP={1}", nameSpace, this.ConnectionInfo.Address));
                    ConnectionOptions co = new ConnectionOptions();
                    // With a non-empty Domain, the authority becomes "NTLMDOMAIN:" plus that
                    // domain and the user name is sent unqualified. Otherwise only the user name
                    // is set. A null Domain throws here, and the catch below returns null.
                    if (this.connectionInfo.Domain.Length > 0)
                    {
                        co.Authority = "NTLMDOMAIN:" + this.connectionInfo.Domain;
                        co.Username = this.connectionInfo.UserName;
                    }
                    else
                      co.Username = this.connectionInfo.UserName;

                    co.EnablePrivileges = true;
                    co.Password = this.connectionInfo.Password;
                    // The server and namespace are set separately on the path, so a remote scope
                    // looks like \\server\root\CIMV2.
                    ManagementPath path = new ManagementPath();
                    path.Server = this.ConnectionInfo.Address;
                    Logger.Debug(string.Format(@"Set scope server To: {0}", path.Server));
                    path.NamespacePath = nameSpace;
                    return (new ManagementScope( path,co));
                }
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Cannot create scope {0} on {1}", nameSpace, this.ConnectionInfo.Address), e);
                return null;
            }
        }

        /// <summary>
        /// The incoming destSystemRoot value is always replaced: GetRegString first empties it,
        /// then fills it from the target's SystemRoot value. If the registry read yields nothing,
        /// the command path becomes "\system32\CMD.exe".
        /// </summary>
        public void CreateDirectory(string reqDir, string destSystemRoot)
        {
            string error = string.Empty;
            GetRegString(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"SystemRoot", ref destSystemRoot);
            string cmdPath = destSystemRoot + @"\system32\CMD.exe";
            // Quotes are removed from reqDir so it stays one quoted argument. For example, C:\a b
            // becomes /c MD "C:\a b". A null reqDir becomes an empty quoted string.
            string cmdArg = @"/c MD " + '\"' + (reqDir ?? string.Empty).Replace("\"", string.Empty) + '\"';
            System.UInt32 procID = this.RunProcess(cmdPath, cmdArg);
            // A process id of 0 means the start failed, so there is nothing to wait for. Otherwise
            // the method blocks, polling by process id every 300 ms until the process no longer
            // appears in Win32_Process.
            if (procID != 0)
            {
                while (this.IsProcessRunning(procID, out error)) System.Threading.Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Create a share path 
        /// </summary>
        /// <param name="path">Path to the directory exist in the server</param>
        /// <param name="name">How it will appear in the network neighborhood</param>     
        public void CreateShare(string path, string name)
        {           
            // Both scopes must connect, or the method returns without creating a share and without
            // an error. The registry scope is required here even though this method does not read
            // the registry itself.
            if (!this.IsManagementConnected || !this.IsRegScopeConnected) return;           
            ManagementClass managementClass = new ManagementClass(this.managementScope, new ManagementPath("win32_share"), new ObjectGetOptions());
            ManagementBaseObject inParams = managementClass.GetMethodParameters("Create");
            inParams["Path"] = path;
            inParams["Name"] = name;
            inParams["Type"] = 0x0; //disk drive, 
            // Start an attempt to add administrators access rights to the shared folder
            // for Windows 2008 or newer for compatibility with Windows7           
            try
            {
                // Any failure in this block, such as a missing OS version or no matching group
                // row, is only logged; the share is then created without an Access descriptor.
                int version = GetRemoteHostWindowsVersion();
                if (version >= 6)
                {                        
                    //The Everone-Full_Access lead to uninstall failure as the uninstaller was unable to remove the directories, so we decide for local admin access
                    int fAccess = 0x1F01FF;
                    // The local group is looked up by its SID rather than by name, so its display
                    // name comes from the target host. The name in the first row of the result is
                    // used as the trustee.
                    DataTable rule = PerformQuery("Select Name From Win32_GROUP Where SID = \"S-1-5-32-544\" and LocalAccount = True");
                    string adminGroup = rule.Rows[0].ItemArray[0].ToString();
                    inParams["Access"] = CreateSecurityDescriptor(adminGroup, fAccess);
                }
            }
            catch (Exception ae)
            {
                Logger.Error("Failed to add administrators access rights to shared directory", ae);
            }
            // End of an attempt            

            ManagementBaseObject outParams = managementClass.InvokeMethod("Create", inParams, null);
            // Win32_Share.Create reports errors through ReturnValue, not exceptions; any nonzero
            // code is thrown with the path and the code in the message.
            uint ret = (uint)outParams["ReturnValue"];
            if (ret != 0) throw new System.SystemException("Folder " + path + " cannot be shared (error" + ret.ToString() + ")");
        }

        /// <summary>
        /// Parses the major part of Win32_OperatingSystem.Version. For example, "12.3.4" gives 12.
        /// A missing or non-numeric value throws, which CreateShare catches.
        /// </summary>
        private int GetRemoteHostWindowsVersion()
        {
            string remoteVersionString = this.GetInstanceParam(OperatingSystemClass, "Version");
            string versionMajor = remoteVersionString.Split('.')[0];
            return int.Parse(versionMajor);
        }

        /// <summary>
        /// Like CreateShare, this returns silently unless both scopes connect. Every share whose
        /// Name matches is deleted; no match means nothing happens.
        /// </summary>
        public void RemoveShare(string shareName)
        {                       
            if (!this.IsManagementConnected || !this.IsRegScopeConnected) return;           
            // Backslashes and single quotes are escaped for the WQL string literal.
            string escapedShareName = (shareName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObjectCollection manColl = this.GetSingleInstanceParamCol("win32_share", new string[]{"*"}, string.Format("Name='{0}'",escapedShareName));
            
            foreach (ManagementObject mobj in manColl)
            {
                mobj.Delete();
            }
        }

        /// <summary>
        /// Builds a descriptor in memory whose DACL holds a single ACE granting accessMask to the
        /// named account. Nothing is written to the host until the caller passes the descriptor to
        /// a WMI method.
        /// </summary>
        private ManagementObject CreateSecurityDescriptor(string account, int accessMask)
        {
            Logger.Info(string.Format(@"Set Shared permissions on {0}", this.connectionInfo.Address));
            ManagementClass trusteeClass = new ManagementClass(
            this.managementScope,
            new ManagementPath("Win32_Trustee"),
            null);
            ManagementObject trustee = trusteeClass.CreateInstance();
            trustee.Properties["Name"].Value = account;

            ManagementClass aceClass = new ManagementClass(
            this.managementScope,
            new ManagementPath("Win32_ACE"),
            null);
            ManagementObject ace = aceClass.CreateInstance();
            ace.Properties["Trustee"].Value = trustee;
            ace.Properties["AccessMask"].Value = accessMask;
            ace.Properties["AceFlags"].Value = 1;
            ace.Properties["AceType"].Value = 0;

            ManagementClass sdClass = new ManagementClass(
            this.managementScope,
            new ManagementPath("Win32_SecurityDescriptor"),
            null);
            ManagementObject securityDescriptor = sdClass.CreateInstance();
            securityDescriptor.Properties["Dacl"].Value =
            new object[] { ace };
            return securityDescriptor;
        }

        /// <summary>
        /// Resolves SystemRoot the same way as CreateDirectory. It starts cmd.exe with RD /S /Q on
        /// the quote-stripped path and returns without waiting for the removal to finish.
        /// </summary>
        public void DeleteDirectory(string reqDir, string destSystemRoot)
        {
            if (!this.IsManagementConnected) return;
            GetRegString(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"SystemRoot", ref destSystemRoot);
            
            string cmdPath = destSystemRoot + @"\system32\CMD.exe";
            // The whole RD command is wrapped in an extra pair of quotes. With reqDir C:\x, the
            // argument string is /c "RD  /S /Q "C:\x"".
            string cmdArg = @"/c " + "\"" + "RD " + " /S" + " /Q " + '\"' + (reqDir ?? string.Empty).Replace("\"", string.Empty) + '\"' + "\"";
            this.RunProcess(cmdPath, cmdArg);            
        }

        /// <summary>
        /// Returns true when at least one Win32_Directory instance has exactly this Name. Any
        /// exception, including a null reqDir or a null result when not connected, yields false.
        /// </summary>
        public bool CheckDirectory(string reqDir)
        {
            try
            {
                string[] items = new string[] { };

                // An empty items array makes the query select "*". Backslashes and single quotes
                // are escaped so the path stays a valid WQL string literal; for example, C:\Temp
                // becomes Name='C:\\Temp'.
                ManagementObjectCollection directoryCol = this.GetSingleInstanceParamCol(DirectoryClassName, items, string.Format("Name='{0}'", reqDir.Replace("\\", "\\\\").Replace("'", "\\'")));
                Logger.Debug(string.Format("Result of checking directory \"{0}\" is: {1}", reqDir, (directoryCol.Count)));
                return (directoryCol.Count > 0);
            }
            catch
            {
               return false;
            }
        }


        #endregion
        
        #region Reg Public methods

        /// <summary>
        /// Invokes the StdRegProv method named by action on the registry scope and returns the
        /// matching output property. It returns null when the scope cannot connect, when the call
        /// throws, or when the provider returns no value.
        /// </summary>
        private Object GetReg(string action, UInt32 hklm, string key, string valueName)
        {
            try
            {
                if (!IsRegScopeConnected) return null;  
                ManagementClass mcInstClass = new ManagementClass(managementRegScop,new ManagementPath(RegistryPath), new ObjectGetOptions());
                ManagementBaseObject inParams = mcInstClass.GetMethodParameters(action);
                inParams["hDefKey"] = hklm; //HKEY_LOCAL_MACHINE
                inParams["sSubKeyName"] = key;
                inParams["sValueName"] = valueName;
                ManagementBaseObject outParams = mcInstClass.InvokeMethod(action, inParams, null);


                // The action name is compared without regard to case. Only the DWORD action reads
                // uValue; the string and multi-string actions, and any other name, read sValue.
                switch (action.ToLower(CultureInfo.InvariantCulture))
                {
                    case "getdwordvalue":
                        return outParams["uValue"];



                    case "getstringvalue":
                        return outParams["sValue"];

                    case "getmultistringvalue":
                        return outParams["sValue"];
                    default:
                        return outParams["sValue"];


                }
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Cannot Get registry entry from {0}",this.ConnectionInfo.Address), e);
                return null;
            }

        }

        /// <summary>
        /// Returns true whenever InvokeMethod does not throw; StdRegProv's ReturnValue is not
        /// examined. Unlike GetReg, it does not check IsRegScopeConnected before calling.
        /// </summary>
        private bool SetReg(string action, UInt32 hklm, string key, string valueName, string value)
        {

            try
            {
                ManagementClass mcInstClass = new ManagementClass(managementRegScop,new ManagementPath(RegistryPath), new ObjectGetOptions());
                ManagementBaseObject inParams = mcInstClass.GetMethodParameters(action);
                inParams["hDefKey"] = hklm;
                inParams["sSubKeyName"] = key;
                inParams["sValueName"] = valueName;
                inParams["sValue"] = value;

                mcInstClass.InvokeMethod(action, inParams, null);
                return true;
            }

            catch (Exception e)
            {
                Logger.Error(string.Format(@"Cannot Set registry entry on {0}", this.ConnectionInfo.Address), e);
                return false;
            }
        }

        /// <summary>
        /// Always clears data first. A null result, from a missing value or a failed connection,
        /// still returns true with data left empty, so callers cannot tell those cases apart from
        /// an empty string.
        /// </summary>
        public bool GetRegString(UInt32 hklm, string key, string valueName, ref string data)
        {
            data = string.Empty;
            try
            {
                Object tmpresult;
                if (((tmpresult = this.GetReg("GetStringValue", hklm, key, valueName)) == null)) return true;
                // The check compares the exact runtime type with string. Any other type leaves
                // data empty and returns false.
                if ((tmpresult.GetType() != data.GetType())) 
                { 
                    Logger.Error(string.Format(@"\{0}\{1} registry is not a string type on {2}", key, valueName,this.ConnectionInfo.Address));
                    return false;
                }
                data = (string)tmpresult;
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Cannot get registry key from {0}", this.ConnectionInfo.Address), e);
                return false;
            }
        }

        /// <summary>
        /// Same contract as GetRegString, with data reset to 0. The result must be exactly UInt32
        /// to be accepted.
        /// </summary>
        public bool GetRegDWORD(UInt32 hklm, string key, string valueName, ref UInt32 data)
        {
            data = 0;
            try
            {
                Object tmpresult;
                if (((tmpresult = this.GetReg("GetDWORDValue", hklm, key, valueName)) == null)) return true;
                if (((tmpresult).GetType() != data.GetType()))
                {
                    Logger.Error(string.Format(@"\{0}\{1} registry is not a DWORD type on {2}", key, valueName, this.ConnectionInfo.Address));
                    return false;
                }
                data = (uint)tmpresult;
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Cannot get registry key from {0}", this.ConnectionInfo.Address), e);
                return false;
            }
        }

        /// <summary>
        /// Same contract as GetRegString, with data reset to null. A missing value returns true
        /// with data still null, so callers must check for null.
        /// </summary>
        public bool GetRegMultiString(UInt32 hklm, string key, string valueName, ref string[] data)
        {
            data = null;
            try
            {
                Object tmpresult;
                if (((tmpresult = this.GetReg("GetMultiStringValue", hklm, key, valueName)) == null)) return true;
                if (tmpresult.GetType() != typeof(string[]))
                {
                    Logger.Error(string.Format(@"\{0}\{1} registry is not a ENUM type on {2}", key, valueName, this.ConnectionInfo.Address));
                    return false;
                }
                data = (string[])tmpresult;
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Cannot get registry key on {0}", this.ConnectionInfo.Address), e);
                return false;
            }
        }

        /// <summary>
        /// SetReg already catches its own exceptions, so in practice this wrapper returns SetReg's
        /// result unchanged.
        /// </summary>
        public bool SetRegString(UInt32 hklm, string key, string valueName, string value)
        {
            try
            {
                return (SetReg("SetStringValue", hklm, key, valueName, value));
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Cannot get registry key from {0}", this.ConnectionInfo.Address), e);
                return false;
            }
        }

        #endregion

        #region Win32 Public methods
        /// <summary>
        /// Returns the first property of the first instance, as a string. When the query yields no
        /// rows, including when the scope is not connected, Rows[0] throws; GetServerName relies on
        /// that exception to fall back.
        /// </summary>
        public string GetInstanceParam(string className, string item)
        {
            string[] items = new string[] { item };
            DataTable table = ManagementCollection2DataTable(this.GetSingleInstanceParamCol(className, items,""));
            return table.Rows[0].ItemArray[0].ToString();
        }

        public ManagementObjectCollection GetSingleInstanceParamCol(string className, string[] items, string filter)
        {
            return GetSingleInstanceParamCol(this.managementScope, className, items, filter);
        }

        /// <summary>
        /// Runs the query only when scope is one of this object's three scopes and its connection
        /// check succeeds; otherwise it returns null. Callers that read Count directly need a
        /// connected scope.
        /// </summary>
        public ManagementObjectCollection GetSingleInstanceParamCol(ManagementScope scope, string className, string[] items, string filter)
        {
            if (!((scope == this.managementScope && this.IsManagementConnected) || (scope == this.managementRegScop && this.IsRegScopeConnected) || (scope == this.managementSrScop && this.IsSrScopeConnected))) return null;
            string selectedItems = string.Empty;
            string filterStr = string.Empty;                 
            // A non-empty filter is prefixed with "where"; an empty one adds nothing.
            if (filter != string.Empty) filterStr = "where " + filter;
                                   
            if (items.Length == 0)  
                selectedItems = "*";
            else
            {
                foreach (string item in items)
                {
                    selectedItems = selectedItems + item + ",";
                }
                // Builds a comma-separated list and removes the trailing comma. For example, items
                // {"Name","Caption"} with filter ProcessId='5' gives: Select Name,Caption From
                // Win32_Process where ProcessId='5'.
                selectedItems = selectedItems.Remove(selectedItems.LastIndexOf(","), 1);
            }
            string query = string.Format("Select {0} From {1} {2}", selectedItems, className, filterStr);
            return PerformQuery(query, scope);
        }

        /// <summary>
        /// Prefers Win32_ComputerSystem.DNSHostName. If reading it throws, the Name property is
        /// tried instead, and that second read is not guarded, so its exception reaches the caller.
        /// </summary>
        public string GetServerName()
        {
            try
            {
                return GetInstanceParam(WmiAccess.ComputerSystemClassName, "DNSHostName");

            }
            catch (Exception)
            {
                Logger.Warn(string.Format("Cannot resolve DNSHostName from {0} WMI Class trying to resolve the Name", WmiAccess.ComputerSystemClassName));
            }
            return GetInstanceParam(WmiAccess.ComputerSystemClassName, "Name");
        }

        #region Process functions

        public uint RunProcess(string fileName)
        {
            return RunProcess(fileName, string.Empty);
        }

        /// <summary>
        /// A local target starts the file directly, with arguments kept separate. A remote target
        /// gets one command line made of fileName, a space and the trimmed arguments. Both paths
        /// return 0 when no process was started.
        /// </summary>
        public uint RunProcess(string fileName, string arguments)
        {
            if (connectionInfo.IsLocalHost) return RunProcessLocal(fileName, arguments);
            else
            {
                string cmd = fileName;
                if (arguments.Trim().Length > 0) cmd = string.Format("{0} {1}", fileName, arguments.Trim());
                return RunWmiProcess(cmd);
            }
          
        }

        /// <summary>
        /// Returns the new process id, or 0 on any failure. The caller gets only the id: it can
        /// poll for the process, as CreateDirectory does, but cannot read an exit code.
        /// </summary>
        public uint RunWmiProcess(string cmd)
        {
            try
            {

                ManagementClass processStartup = new ManagementClass(managementScope, new ManagementPath("Win32_ProcessStartup"), null);
                ManagementObject info = null;
                try
                {
                    info = processStartup.CreateInstance();
                }
                catch (Exception)
                {
                    // If creating the startup instance fails, the CIMV2 scope is rebuilt and
                    // reconnected once and the instance is created again. A second failure goes to
                    // the outer catch and returns 0. This replacement does not update
                    // isManagementConnected.
                    this.managementScope = this.CreateScope(WMICimV2Namespace);
                    this.managementScope.Connect();
                    processStartup = new ManagementClass(managementScope, new ManagementPath("Win32_ProcessStartup"), null);
                    info = processStartup.CreateInstance();
                }

                info["ShowWindow"] = 0; //SW_HIDE            

                info["CreateFlags"] = 16777216;                
                ManagementClass processClass = new ManagementClass(managementScope, new ManagementPath(ProcessClassName), null);
                ManagementBaseObject inParams = processClass.GetMethodParameters("Create");
                inParams["CommandLine"] = cmd;
                inParams["ProcessStartupInformation"] = info;
                // The command is logged only through the copy returned by
                // CommonUtils.CleanPasswords; the unmodified cmd is what is sent to
                // Win32_Process.Create.
                string cmdWithOutPasswrd = CommonUtils.CleanPasswords(cmd);
                Logger.Info(string.Format(@"Running process: {0} on {1}", cmdWithOutPasswrd, this.ConnectionInfo.Address));
                ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);
                // Win32_Process.Create reports failure through ReturnValue. A nonzero code is
                // logged and mapped to 0, so callers see the same result as for an exception.
                uint ret = (uint)outParams["ReturnValue"];
                if (ret != 0)
                {
                    string errMsg = string.Format(@"Failed to run process {0}. ReturnValue {1} on {2}", cmdWithOutPasswrd, ret, this.ConnectionInfo.Address);
                    Logger.Error(errMsg);
                    return 0; // Process is not up
                }
                return (uint)outParams["ProcessId"];
            }
            catch (Exception e)
            {
                Logger.Error(string.Format(@"Failed to run remote process on {0}", this.ConnectionInfo.Address), e);
                return 0; // Process is not up
            }
        }

        public uint RunProcessLocal(string fileName, string arguments)
        {
            try
            {
                string argumentsWithOutPasswrd = CommonUtils.CleanPasswords(arguments);
                Logger.Debug(@"Runing Process Local: " + fileName + @" Args: " + argumentsWithOutPasswrd);
                // The executable must exist as a file path on this machine. The working directory
                // is set to that file's folder, and the shell is not used, so fileName is not
                // resolved through PATH.
                if (!File.Exists(fileName))
                {
                    Logger.Error(@"Process files not found " + fileName);
                    return 0;
                }                
                using (Process p = new Process())
                {
                    p.StartInfo.WorkingDirectory = Path.GetDirectoryName(fileName);
                    p.StartInfo.FileName = fileName;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.UseShellExecute = false;
                    // Arguments are trimmed, and whitespace-only arguments are not set at all,
                    // which matches the remote path in RunProcess.
                    if (arguments.Trim().Length > 0) p.StartInfo.Arguments = arguments.Trim();
                    if (!p.Start())
                    {
                        Logger.Error(@"Failed to start Process Local: " + fileName + "args: " + argumentsWithOutPasswrd);
                        return 0;
                    }
                    // Returns as soon as the process starts, without waiting on it; the Process
                    // object is disposed on return.
                    return (uint)(p.Id); 
                }
            }
            catch (Exception e)
            {
                Logger.Error(@"Failed to run local process", e);
                return 0; //Process not up.
            }
        }

        /// <summary>
        /// Check if remote process is running 
        /// </summary>
        /// <param name="appName">Process name</param>
        /// <param name="errorMsg">failure message (if returned false)</param>
        /// <returns>True if process is running</returns>
        public bool IsProcessRunning(string appName, out string errorMsg)
        {
            Logger.Debug("Starting ClientWMIAccess.IsProcessRunning method");
            errorMsg = string.Empty;
            // Matches either the full name or the name with its last two characters removed. For
            // example, "abcd12" also matches "abcd". A name shorter than two characters throws in
            // Substring. Single quotes are escaped so the names stay valid WQL literals.
            string filter = string.Format("Name='{0}' OR Name='{1}'", appName.Replace("'", "\\'"), appName.Substring(0, appName.Length-2).Replace("'", "\\'")); //Return the previous version in case of failure to upgrade
            string[] items = new string[] { "Name", "Caption"};
            if (this.GetSingleInstanceParamCol(ProcessClassName, items, filter).Count > 0)  return true;
            Logger.Info(string.Format(@"Proccess name: {0} was not found on {1}", appName, this.ConnectionInfo.Address));
            return false;            
        }

        /// <summary>
        /// Polled by CreateDirectory while it waits for cmd.exe. errorMsg is always empty; the
        /// result is true while any Win32_Process row has this id.
        /// </summary>
        public bool IsProcessRunning(System.UInt32 processId, out string errorMsg)
        {
            Logger.Debug("Starting ClientWMIAccess.IsProcessRunning method");
            errorMsg = string.Empty;
            string filter = string.Format("ProcessId='{0}' ", processId);
            string[] items = new string[] { "Name", "Caption" };
            if (this.GetSingleInstanceParamCol(ProcessClassName, items, filter).Count > 0) return true;
            Logger.Info(string.Format(@"Proccess id: {0} was not found on {1}", processId, this.ConnectionInfo.Address));
            return false;
        }

       
        #endregion // End of Process Functions

        
        /// <summary>
        /// Install MSI on remote host
        /// </summary>
        /// <param name="path">the MSI pkg path</param>
        /// <returns>True incase installation succeeded</returns>
        public bool InstallMSI(string path)
        {
            ManagementClass pkgClass = new ManagementClass(managementScope, new ManagementPath(WMIProductClassName), new ObjectGetOptions());
            // Calls the static Win32_Product.Install with the package path, an empty options
            // string and true for the all-users argument, and treats a zero return code as
            // success.
            uint ret = (uint)pkgClass.InvokeMethod("Install", new object[] { path, "", true });
            Logger.Debug("Result ClientWMIAccess.InstallServer method  :" + ret.ToString());
            return (ret == 0);
            
        }

        /// <summary>
        /// Changes file permissions to allow defined user and access mask, thus overriding all other permissions
        /// </summary>
        /// 
        public void ChangeFilePermisions(string fileName, string account, int accessMask)
        {
            ManagementPath fileSettingPath = new ManagementPath();
            // fileName is inserted into the object path between single quotes without any
            // escaping.
            fileSettingPath.RelativePath = "Win32_LogicalFileSecuritySetting.Path='" + fileName + "'";
            ManagementObject fileSetting = new ManagementObject(this.managementScope, fileSettingPath, null);
            ManagementBaseObject OutParams = fileSetting.InvokeMethod("GetSecurityDescriptor", null, null);
            ManagementBaseObject descriptor =
            (ManagementBaseObject)OutParams.Properties["Descriptor"].Value;
            ManagementBaseObject[] dacl =
            (ManagementBaseObject[])descriptor.Properties["Dacl"].Value;

            ManagementObject trustee = new ManagementClass(this.managementScope,
            new ManagementPath("Win32_Trustee"),
            null).CreateInstance();
            trustee.Properties["Name"].Value = account;
            ManagementObject ace = new ManagementClass(this.managementScope,
            new ManagementPath("Win32_ACE"),
            null).CreateInstance();
            ace.Properties["Trustee"].Value = trustee;
            ace.Properties["AccessMask"].Value = accessMask;
            ace.Properties["AceFlags"].Value = 1;
            ace.Properties["AceType"].Value = 0;
            // The new entry replaces all existing entries, so the DACL holds it alone.
            dacl = new ManagementBaseObject[] { ace };
            descriptor.Properties["Dacl"].Value = dacl;
            ManagementBaseObject prms = fileSetting.GetMethodParameters("SetSecurityDescriptor");
            prms["Descriptor"] = descriptor;
            fileSetting.InvokeMethod("SetSecurityDescriptor", prms, null);
            

        }
        #endregion
        #region WMI Utilities methods

        /// <summary>
        /// Returns the same object as the ConnectionInfo property.
        /// </summary>
        public ConnectionInfo ConnectionInfoObject
        {
            get { return this.connectionInfo; }
        }

        /// <summary>
        /// Returns one row per DACL entry, with the trustee name and the raw access mask. It
        /// returns null when the object has no descriptor or when any step throws, for example for
        /// a missing path or a null DACL.
        /// </summary>
        public DataTable GetDACLTable(string path)
        {
            try
            {
                ManagementObject objManageObject = new ManagementObject(this.managementScope,new ManagementPath("Win32_LogicalFileSecuritySetting.path" + "='" + path + "'"),new ObjectGetOptions());
                if (objManageObject == null) return null;
                ManagementBaseObject result = objManageObject.InvokeMethod("GetSecurityDescriptor", null, null); 
                if (result["Descriptor"] == null)  return null;
                ManagementBaseObject descriptor = (ManagementBaseObject)result["Descriptor"];
                Array daclArray = (Array)descriptor.Properties["DACL"].Value;
                DataTable returnTable = new DataTable("DACL");
                returnTable.Columns.Add("Trustee");
                returnTable.Columns.Add("Value");
                foreach (ManagementBaseObject o in daclArray)
                {                    
                    returnTable.Rows.Add(((ManagementBaseObject)o.Properties["Trustee"].Value).Properties["Name"].Value, o.Properties["AccessMask"].Value); 
                }
                return returnTable;
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("GetDACLTable Exception on IP={0}", this.ConnectionInfo.Address), e);
                return null;
            }
        }

        public DataTable PerformQuery(ManagementScope scope,string queryString)
        {  
            return ManagementCollection2DataTable(this.PerformQuery(queryString, scope));
        }

        /// <summary>
        /// Connects the scope first if it is not connected, so this call can open a connection even
        /// though the Is...Connected flags are not updated. Connection or query errors are not
        /// caught.
        /// </summary>
        public ManagementObjectCollection PerformQuery(string queryString, ManagementScope scope)
        {
          
            if (!scope.IsConnected) scope.Connect();
            ObjectQuery objQuery = new ObjectQuery(queryString);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objQuery);
            return searcher.Get();
        }

        /// <summary>
        /// Runs on the CIMV2 scope. The result is never null: an empty or failed result set becomes
        /// an empty table.
        /// </summary>
        public DataTable PerformQuery(string queryString)
        {
            return PerformQuery(this.managementScope, queryString);
        }

        /// <summary>
        /// Parses a CIM DMTF datetime string of exactly 25 characters. Characters 0-3 give the
        /// year, 4-5 month, 6-7 day, 8-9 hour, 10-11 minute, 12-13 second, and 15-17 the first
        /// three fractional digits, used as milliseconds. The UTC offset after position 21 is
        /// ignored.
        /// </summary>
        public static DateTime ToDateTime(object objFecha)
        {
            int año = System.DateTime.Now.Year;
            int mes = 1;
            int dia = 1;
            int hora = 0;
            int min = 0;
            int seg = 0;
            int ms = 0;

            // A null, empty or wrong-length input returns DateTime.MinValue rather than throwing.
            if (objFecha == null)
            {
                return DateTime.MinValue;
            }
            else
            {
                string sFecha = objFecha as string;

                if ((String.Empty == sFecha) || (null == sFecha))
                {
                    return DateTime.MinValue;
                }
                else
                {
                    if (sFecha.Length != 25)
                    {
                        return DateTime.MinValue;
                    }
                    else
                    {
                        string tmpValue = sFecha.Substring(0, 4);

                        // A field made entirely of asterisks is a wildcard and keeps its default:
                        // the current year, month and day 1, and zero for the time parts. A
                        // non-numeric field makes int.Parse throw.
                        if ("****" != tmpValue)
                        {
                            año = int.Parse(tmpValue);
                        }

                        tmpValue = sFecha.Substring(4, 2);

                        if ("**" != tmpValue)
                        {
                            mes = int.Parse(tmpValue);
                        }

                        tmpValue = sFecha.Substring(6, 2);

                        if ("**" != tmpValue)
                        {
                            dia = int.Parse(tmpValue);
                        }

                        tmpValue = sFecha.Substring(8, 2);

                        if ("**" != tmpValue)
                        {
                            hora = int.Parse(tmpValue);
                        }

                        tmpValue = sFecha.Substring(10, 2);

                        if ("**" != tmpValue)
                        {
                            min = int.Parse(tmpValue);
                        }

                        tmpValue = sFecha.Substring(12, 2);

                        if ("**" != tmpValue)
                        {
                            seg = int.Parse(tmpValue);
                        }

                        tmpValue = sFecha.Substring(15, 3);

                        if ("***" != tmpValue)
                        {
                            ms = int.Parse(tmpValue);
                        }

                        return new DateTime(año, mes, dia, hora, min, seg, ms);
                    }
                }
            }
        }

        /// <summary>
        /// Convert CIM Type to System.Type.
        /// </summary>
        /// <param name="tipo">CIM Type to convert.</param>
        /// <returns>Equivalent System.Type of the CIM Type.</returns>
        public static Type TipoCIMATipo(CimType tipo)
        {
            switch (tipo)
            {
                case CimType.Boolean:
                    return typeof(Boolean);
                case CimType.SInt16:
                    return typeof(Int16);
                case CimType.SInt32:
                    return typeof(Int32);
                case CimType.SInt64:
                    return typeof(Int64);
                case CimType.Real32:
                    return typeof(Double);
                case CimType.Real64:
                    return typeof(Double);
                case CimType.DateTime:
                    return typeof(DateTime);
                case CimType.String:
                    return typeof(String);
                default:
                    return typeof(Object);
            }
        }

        /// <summary>
        /// Receiving a class input, returns an arraylist with empty columns.
        /// The name of the columns are the keys of each object in the ArrayList.
        /// And returned with his correct types.
        /// </summary>
        /// <param name="InstanceName">Provides the class name</param>
        /// <returns>ArrayList of property name/value entries</returns>
        public ArrayList GetInfoFromSingleInstance(string InstanceName, ArrayList properties)
        {
            ManagementClass WMIclass = new ManagementClass(managementScope, new ManagementPath(InstanceName), null);
            return GetInfoFromInstanceIntr(WMIclass, properties);
        }

        /// <summary>
        /// Receiving a class input, returns an arraylist with empty columns.
        /// The name of the columns are the keys of each object in the ArrayList.
        /// And returned with his correct types.
        /// </summary>
        /// <param name="c">Provides the class name</param>
        /// <returns>ArrayList of property name/value entries</returns>
        private ArrayList GetInfoFromInstanceIntr(ManagementClass c, ArrayList properties)
        {

            ArrayList returnTable = new ArrayList();

            foreach (ManagementObject o in c.GetInstances())
            {
                foreach (String tmpProp in properties)
                {
                    // GetPropertyValue throws for a name the class does not have, and that
                    // exception reaches the caller.
                    Object value = o.GetPropertyValue(tmpProp);
                    returnTable.Add(new System.Collections.DictionaryEntry(tmpProp, value));
                }
            }
          

                return returnTable;
        }


        /// <summary>
        /// partitionTable must have DeviceID, DiskIndex, Caption, PrimaryPartition and
        /// BootPartition columns. For each partition, the logical disks associated through
        /// Win32_LogicalDiskToPartition are queried. Each drive letter gives one output row, and a
        /// partition with no letter adds no rows.
        /// </summary>
        public DataTable GetDisksConnections(DataTable partitionTable)
        {
            DataTable returnTable = new DataTable();
            returnTable.Columns.Add("DiskIndex");
            returnTable.Columns.Add("DriveLetter");
            returnTable.Columns.Add("PartitionLocation");
            returnTable.Columns.Add("PrimaryPartition");
            returnTable.Columns.Add("BootPartition");

            foreach (DataRow dr in partitionTable.Rows)
            {
                DataTable currentTable = this.PerformQuery("ASSOCIATORS OF {Win32_DiskPartition.DeviceID=\"" + dr["DeviceID"]?.ToString() + "\"} WHERE  AssocClass = Win32_LogicalDiskToPartition");
                if (currentTable != null)
                {
                    foreach (DataRow letter in currentTable.Rows)
                    {
                        returnTable.Rows.Add(dr["DiskIndex"], letter["Name"], dr["Caption"], dr["PrimaryPartition"], dr["BootPartition"]);
                    }
                }
            }
            return returnTable;
        }

        /// <summary>
        /// Builds the columns from the properties of the first object and reuses them for every
        /// later row. Any exception stops the loop, is swallowed, and returns the rows added so
        /// far; a null or empty collection gives an empty table named Table0.
        /// </summary>
        public DataTable ManagementCollection2DataTable(ManagementObjectCollection collection)
        {
            DataTable returnTable = new DataTable("Table0");
            try
            {
                if (collection != null && collection.Count > 0)
                {
                    // Columns
                    foreach (ManagementObject o in collection)
                    {
                        DataRow r;
                        if (returnTable.Columns.Count == 0)
                        {
                            // Only the first row will contain the collection of columns.
                            IEnumerator en = o.Properties.GetEnumerator();

                            while (en.MoveNext())
                            {
                                PropertyData pd = en.Current as PropertyData;

                                if (pd != null)
                                    if (!pd.IsArray)
                                        returnTable.Columns.Add(pd.Name, WmiAccess.TipoCIMATipo(pd.Type));
                                    else
                                        returnTable.Columns.Add(pd.Name, WmiAccess.TipoCIMATipo(pd.Type));
                            }
                        }

                        r = returnTable.NewRow();

                        foreach (DataColumn column in returnTable.Columns)
                        {
                            // A DateTime column stores ToDateTime's result. That result is a value
                            // type and never null, so a missing or malformed date is stored as
                            // DateTime.MinValue, not DBNull.
                            if (column.DataType.Equals(typeof(DateTime)))
                            {
                                object date = ToDateTime(o[column.ColumnName]);
                                r[column] = date ?? DBNull.Value;
                            }
                            else
                            {
                                try
                                {
                                    // String arrays are joined with a trailing separator; for
                                    // example, {"a","b"} becomes "a;b;". A null property value
                                    // throws in this check, and the catch below stores DBNull for
                                    // it.
                                    if (!o[column.ColumnName].Equals(null) && o[column.ColumnName].GetType().FullName == "System.String[]")
                                    {
                                        String[] stringArray = (string[])o[column.ColumnName];
                                        String result = String.Empty;
                                        foreach (String tmpStr in stringArray)
                                            result = result + tmpStr + ";";
                                        r[column] = result;

                                    }
                                    else
                                    {
                                        var valueToReturn = o[column.ColumnName];
                                        r[column] = valueToReturn ?? DBNull.Value;
                                    }
                                }
                                catch
                                {
                                    var valueToReturn = o[column.ColumnName];
                                    r[column] = valueToReturn ?? DBNull.Value;
                                }
                            }
                        }
                        returnTable.Rows.Add(r);
                    }
                }
            }
            catch
            { }
            return returnTable;
        }

        /// <summary>
        /// Check the existance of the WMI provider on the target & in case exist - reconnect the scope
        /// </summary>
        /// <returns>the ManagementObject or null in case it is not instanced</returns>
        public ManagementObject FindClassSingleInstance()
        {
            this.isSrInstanced = false;
            Logger.Debug(string.Format(@"Try to find SR single instance on {0}", this.ConnectionInfo.Address));
            if (this.IsSrScopeConnected)
            {
                ManagementClass cWMISRClass = new ManagementClass(this.managementSrScop, new ManagementPath(SRPropertiesClassName), new ObjectGetOptions());
                try
                {
                    ManagementObjectCollection objectCol = cWMISRClass.GetInstances();
                    if (objectCol.Count == 0)
                    {
                        Logger.Warn(string.Format(@"Failed to Find any SR instance on {0}", this.ConnectionInfo.Address));
                        return null;
                    }
                    else
                    {                        
                        IEnumerator e = objectCol.GetEnumerator();
                        e.MoveNext();
                        ManagementObject o = (ManagementObject)e.Current;
                        this.isSrInstanced = true;
                        Logger.Info(string.Format(@"FindClassSingleInstance completed on {0}", this.ConnectionInfo.Address));
                        return o;
                    }
                }
                catch
                {
                    Logger.Warn(string.Format(@"Failed to FindClassSingleInstance on {0}", this.ConnectionInfo.Address));
                    return null;
                }
            }
            else return null;
        }

        /// <summary>
        /// Check the remote computer OS architecture
        /// </summary>
        /// <returns>True if it is 64 bit</returns>
        public bool Is64BitPlatform()
        {            
            string ret = GetInstanceParam("Win32_Processor", "AddressWidth");
            if (ret == "64") 
            {
                Logger.Debug(string.Format(@"Operating system on {0} is 64bit architecture", this.ConnectionInfo.Address));
                return true;
            }
            Logger.Debug(string.Format(@"Operating system on {0} is 32bit architecture", this.ConnectionInfo.Address));
            return false;
           
        }
                #endregion
    }
}
