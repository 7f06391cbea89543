/*
 * Deletes folders under the Windows Installer patch cache, in the managed and unmanaged subtrees
 * of $PatchCache$, whose full path contains any of a list of version strings, and reports the
 * outcome through the process exit code. Main parses the switches, optionally opens a log file,
 * lists each selected subtree recursively, and deletes every matching folder after
 * RemoveReadOnlyAtribute has cleared read-only flags beneath it. Each message goes to the console
 * and also to the log once it is open. Every failure clears one shared flag, and that flag alone
 * decides whether the exit code is 0 or 1.
 */
using System;
using System.Linq;
using System.IO;

namespace CleanInstallerCache
{
    class Program
    {
        static void Main(string[] args)
        {
            // Starts true and is set false by a usage request, any failed deletion or any
            // exception reaching the outer handler; it alone selects exit code 0 or 1.
            bool Completed = true;
            StreamWriter logFile = null;
            try
            {
                // Any first argument containing "?" shows usage instead of scanning; running with
                // no arguments uses the defaults below.
                if (args.Length == 0 || (args.Length > 0 && !args[0].Contains("?")))
                    // default 
                {
                    string searchType = "All";
                    // Both ',' and ';' separate entries, so this default yields six version
                    // prefixes, for example "11.0." and "11.1." from its first two.
                    string searchVer = "11.0.,11.1.;11.2.;15.1.;15.2.;15.3.";
                    string logFileName = string.Empty;
                    // Switch names are matched case-insensitively and each consumes the next
                    // argument; a switch given as the last argument makes args[i + 1] throw, which
                    // the outer handler reports with exit code 1.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i].ToLower() == "/version")
                        {
                            searchVer = args[i + 1];
                            i++;
                        }
                        else if (args[i].ToLower() == "/type")
                        {
                            searchType = args[i + 1];
                            i++;
                        }
                        else if (args[i].ToLower().Contains("/log"))
                        {
                            logFileName = args[i + 1];
                            i++;
                        }
                    }

                    if (logFileName != null && logFileName.Length > 0)
                    {
                        // An existing log is deleted first, so the append-mode writer always
                        // starts each run with an empty file.
                        if (File.Exists(logFileName))
                            File.Delete(logFileName);
                        logFile = new StreamWriter(logFileName, true);
                    }


                    // Empty entries, for example from "11.0.;" or a trailing separator, are dropped:
                    // an empty string is contained in every path and would select every folder.
                    string[] versions = searchVer.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

                    string windir = System.Environment.GetEnvironmentVariable("windir");
                    string[] managedFolders = null;
                    string[] unmanagedFolders = null;
                    string managedDir = string.Format(@"{0}\Installer\$PatchCache$\managed", windir);
                    string unmanagedDir = string.Format(@"{0}\Installer\$PatchCache$\unmanaged", windir);

                    Console.WriteLine("scannig {0} directory", windir);
                    if (logFile != null)
                        logFile.WriteLine("scannig {0} directory", windir);


                    // The type is compared lower-cased against "all" and "managed"; a value
                    // matching neither this nor "unmanaged" scans nothing and still finishes with
                    // exit code 0.
                    if ((searchType.ToLower() == "all" || searchType.ToLower() == "managed") && Directory.Exists(managedDir))
                    {
                        // AllDirectories returns nested folders too, so a matching parent and its
                        // children can all appear in this array.
                        managedFolders = Directory.GetDirectories(managedDir, "*", System.IO.SearchOption.AllDirectories);
                        if (logFile != null)
                            logFile.WriteLine("found {0} in directory {1}", managedFolders.Length, managedDir);
                        Console.WriteLine("found {0} in directory {1}", managedFolders.Length, managedDir);
                    }

                    if ((searchType.ToLower() == "all" || searchType.ToLower() == "unmanaged") && Directory.Exists(unmanagedDir))
                    {
                        unmanagedFolders = Directory.GetDirectories(unmanagedDir, "*", System.IO.SearchOption.AllDirectories);
                        if (logFile != null)
                            logFile.WriteLine("found {0} in directory {1}", unmanagedFolders.Length, unmanagedDir);
                        Console.WriteLine("found {0} in directory {1}", unmanagedFolders.Length, unmanagedDir);
                    }



                    if (managedFolders != null)
                    {
                        foreach (string folder in managedFolders)
                        {
                            Console.WriteLine("found directory {0}", folder);
                            if (logFile != null)
                                logFile.WriteLine("found directory {0}", folder);

                            // Checking for Visual studio version
                            foreach (string ver in versions)
                            {
                                // The match is a substring test on the full path, windir part
                                // included. Directory.Exists skips entries already removed, such
                                // as children of a parent deleted earlier, or the same folder
                                // matching a second version after the first deleted it.
                                if (folder.Contains(ver) && Directory.Exists(folder))
                                {
                                    Console.WriteLine("***** Deleting directory {0}", folder);
                                    if (logFile != null)
                                        logFile.WriteLine("***** Deleting directory {0}", folder);
                                    try
                                    {
                                        // Read-only files make the recursive delete fail, so their
                                        // flag is cleared first; a failure there is only logged,
                                        // and any resulting delete failure lands in the catch
                                        // below.
                                        RemoveReadOnlyAtribute(folder);
                                        Directory.Delete(folder, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        // One failed folder is recorded but does not stop the
                                        // loops; the remaining folders are still tried.
                                        Completed = false;
                                        Console.WriteLine("fail to Delete {0} Error {1}", folder, ex.ToString());
                                        if (logFile != null)
                                            logFile.WriteLine("fail to Delete {0} Error {1}", folder, ex.ToString());

                                    }
                                }
                            }
                        }
                    }

                    if (unmanagedFolders != null)
                    {
                        foreach (string folder in unmanagedFolders)
                        {
                            Console.WriteLine("found directory {0}", folder);
                            if (logFile != null)
                                logFile.WriteLine("found directory {0}", folder);
                            // Checking for Visual studio version
                            foreach (string ver in versions)
                            {
                                // Same substring and existence test as for the managed subtree,
                                // with the same effect on nested and already-deleted folders.
                                if (folder.Contains(ver) && Directory.Exists(folder))
                                {
                                    Console.WriteLine("***** Deleting directory {0}", folder);
                                    if (logFile != null)
                                        logFile.WriteLine("***** Deleting directory {0}", folder);
                                    try
                                    {
                                        RemoveReadOnlyAtribute(folder);
                                        Directory.Delete(folder, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        Completed = false;
                                        Console.WriteLine("fail to Delete {0} Error {1}", folder, ex.ToString());
                                        if (logFile != null)
                                            logFile.WriteLine("fail to Delete {0} Error {1}", folder, ex.ToString());

                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("usage [/version <version> ] [/type <all / Managed  / UnManaged >] [/log <log file name>] ");
                    if (logFile != null)
                        logFile.WriteLine("usage [/version <version> ] [/type <all / Managed  / UnManaged >] [/log <log file name>] ");
                    // Showing usage counts as an error, so the run ends with exit code 1.
                    Completed = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("main Exception {0}", ex.ToString());
                if (logFile != null)
                    logFile.WriteLine("main Exception {0}", ex.ToString());
                Completed = false;
            }

            if (Completed == false)
            {
                Console.WriteLine("Finish with Errors. return code set to 1");
                if (logFile != null)
                    logFile.WriteLine("Finish with Errors. return code set to 1");
                // ExitCode is the value the process returns if Main ends normally.
                Environment.ExitCode = 1;

            }
            else
            {
                Console.WriteLine("Finished successfully. return code set to 0");
                if (logFile != null)
                    logFile.WriteLine("Finished successfully. return code set to 0");
                Environment.ExitCode = 0;

            }
            if (logFile != null)
            {

                // Closing flushes the buffered writer so all logged lines reach the file before
                // the process ends.
                logFile.Close();
                // Exit ends the process at once with the code chosen above; without a log, Main
                // simply returns and the same ExitCode applies.
                Environment.Exit(Environment.ExitCode);

            }


        }

        /// <summary>
        /// Clears the read-only flag on every file anywhere under Dir and returns true, or returns
        /// false after logging to the console only if any file listing or attribute call throws,
        /// leaving later files unchanged.
        /// </summary>
        static private bool RemoveReadOnlyAtribute(string Dir)
        {
            try
            {
                // some files in the cache may have read only atributes. need to remove that atribute for deleting the folder
                string[] files = System.IO.Directory.GetFiles(Dir, "*", System.IO.SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    System.IO.FileAttributes attributes = File.GetAttributes(file);
                    // The mask removes only ReadOnly and keeps every other attribute of the file
                    // as it was.
                    File.SetAttributes(file, attributes & ~System.IO.FileAttributes.ReadOnly);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("RemoveReadOnlyAtribute Exception at {0} errror {1}", Dir, ex.ToString());
                return false;
            }

            return true;

        }

    }
}
