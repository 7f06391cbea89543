// Stand-in for Windows' command processor (CMD.exe): runs "/c MD dir" and "/c RD [/S] [/Q] dir",
// the two commands that WmiAccess sends, on this machine's file system.
using System;
using System.IO;
using System.Text.RegularExpressions;

static class Cmd
{
    static int Main(string[] args)
    {
        Match command = Regex.Match(string.Join(" ", args).Replace("\"", string.Empty),
            @"^\s*/c\s+(?<verb>\w+)(?<switches>(\s+/\w)*)\s+(?<dir>.+?)\s*$", RegexOptions.IgnoreCase);
        try
        {
            switch (command.Groups["verb"].Value.ToUpperInvariant())
            {
                case "MD":
                case "MKDIR":
                    Directory.CreateDirectory(command.Groups["dir"].Value);
                    return 0;
                case "RD":
                case "RMDIR":
                    Directory.Delete(command.Groups["dir"].Value, command.Groups["switches"].Value.ToUpperInvariant().Contains("/S"));
                    return 0;
                default:
                    Console.Error.WriteLine("The command is not supported: " + string.Join(" ", args));
                    return 1;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
