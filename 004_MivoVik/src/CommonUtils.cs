using System.Text.RegularExpressions;

namespace MivoVik
{
    public static class CommonUtils
    {
        // NAME=value or NAME:value where NAME holds "password"; the value may be quoted.
        private static readonly Regex PasswordArgument = new Regex(
            "([^\\s=:\"']*password[^\\s=:\"']*[=:])(\"[^\"]*\"|'[^']*'|[^\\s\"']*)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Hides the value of every password argument in a command line.
        /// </summary>
        public static string CleanPasswords(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine)) return commandLine;
            return PasswordArgument.Replace(commandLine, "$1*****");
        }
    }
}
