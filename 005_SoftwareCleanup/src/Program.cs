/*
 * Frees disk space on the drive holding the software directory by deleting HotFixes subfolders
 * oldest first, then checks the remaining free space against a platform-specific minimum read from
 * FreeSpaceValidation.xml. Deletion stops at the first folder younger than RetainDays, or once
 * free space reaches MinGB. A failed check exits with -1. Log writes to a file under the Windows
 * Temp folder, so _sw must be opened before any Log call; each line is flushed, so the log
 * survives the early exit, which skips Close.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;

namespace SoftwareCleanup
{
    class Program
    {
        private static StreamWriter _sw;

        static void Main(string[] args)
        {
            string windir = Environment.GetEnvironmentVariable("windir");
            _sw = new StreamWriter(windir + "\\Temp\\SoftwareCleanup.log");
            
            // Only the first character of the variable is kept, so DriveInfo gets a bare drive
            // letter.
            var drv = Environment.GetEnvironmentVariable("IMPACT360SOFTWAREDIR").Substring(0, 1);
            Log("Software drive is " + drv);
            var d = new DriveInfo(drv);
            // Integer division truncates, so 5.9 GB of free bytes is reported and compared as 5.
            var spaceBefore = d.TotalFreeSpace / 1024 / 1024 / 1024;
            Log("Free space of software dir before cleanup is " + spaceBefore + " GB");

            var xdoc = new XmlDocument();
            xdoc.Load("FreeSpaceValidation.xml");
            // read the cleanup config values
            var cleanupRetainDays = int.Parse(xdoc.SelectSingleNode("/Prerequisite/Cleanup/RetainDays").InnerText);
            var cleanupMinGb = int.Parse(xdoc.SelectSingleNode("/Prerequisite/Cleanup/MinGB").InnerText);

            // The path is joined without a separator, so the variable must end with one:
            // "D:\Soft\" gives "D:\Soft\HotFixes".
            var crfpaths = Environment.GetEnvironmentVariable("IMPACT360SOFTWAREDIR") + "HotFixes";
            Log("Starting cleanup, reading folders from " + crfpaths);
            var hotFixFolder = new DirectoryInfo(crfpaths);
            if (hotFixFolder.Exists)
            {
                // start processing

                // Put the oldest folders on the top. 
                var folders = hotFixFolder.GetDirectories().OrderBy(p => p.CreationTime).ToArray();
                Log("");
                foreach (var dir in folders)
                {
                    // check whether we can stop
                    var dirPath = dir.FullName;
                    // Free space is re-read on each pass because the previous deletion changed it.
                    spaceBefore = d.TotalFreeSpace / 1024 / 1024 / 1024;
                    var fileAge = DateTime.Now - dir.CreationTime;
                    Log("Checking folder " + dirPath + ", days old " + fileAge.Days + ", current free space " + spaceBefore +" GB");
                    if (spaceBefore >= cleanupMinGb)
                    {
                        Log("Reached threshold of " + cleanupMinGb + " GB");
                        break;
                    }
                    if (fileAge.Days < cleanupRetainDays)
                    {
                        Log("Reached threshold of " + cleanupRetainDays + " days");
                        break;
                    }

                    Log("Deleting folder...");
                    DeleteDirectory(dirPath);
                }
                Log("");
            }
            else
            {
                Log("Hotfix folder does not exists - skip cleaning");
            }

            var registry = Registry.LocalMachine.OpenSubKey("Software\\wow6432node\\Impact360\\install");
            var platform = registry.GetValue("PlatformText").ToString();
            Log("Platform is " + platform);
            spaceBefore = d.TotalFreeSpace / 1024 / 1024 / 1024;
            Log("Free space of software dir after cleanup is " + spaceBefore + " GB");

            var xnl = xdoc.SelectNodes("/Prerequisite/Validation");
            foreach (XmlNode xn in xnl)
            {
                var platforms = xn.SelectSingleNode("Platforms").InnerText;

                var freeSpaceGb = Convert.ToInt32(xn.SelectSingleNode("FreeSpaceGB").InnerText);
                // Wrapping both sides in commas matches whole entries only, so "A" matches "A,B"
                // but not "AB". An empty Platforms list matches every platform.
                if (string.IsNullOrEmpty(platforms) || ("," + platforms + ",").IndexOf("," + platform + ",") > -1)
                {
                    // check free space here
                    Log("Platform free space should be at least " + freeSpaceGb + " GB");
                    if (spaceBefore < freeSpaceGb) {
                        Log("Error: The existing available space " + spaceBefore + " GB in drive " + drv + " does not meet the " + freeSpaceGb + " GB minimum requirement");
                        Environment.Exit(-1);
                    }
                    // Only the first matching Validation node is applied; later matches are
                    // ignored.
                    break;
                }
            }

            Log("Cleanup finished successfully");
            _sw.Close();
        }

        private static void Log(string msg)
        {
            _sw.WriteLine(msg);
            _sw.Flush();
        }

        private static void DeleteDirectory(string targetDir)
        {
            // Attributes are reset first because read-only files or folders would make the deletes
            // fail.
            File.SetAttributes(targetDir, FileAttributes.Normal);

            var files = Directory.GetFiles(targetDir);
            var dirs = Directory.GetDirectories(targetDir);

            foreach (var file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (var dir in dirs)
            {
                DeleteDirectory(dir);
            }

            // A non-recursive delete suffices here because all files and subfolders were already
            // removed above.
            Directory.Delete(targetDir, false);
        }

    }
}
