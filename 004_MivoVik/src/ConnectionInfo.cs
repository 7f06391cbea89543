/*
 * Describes a target machine and the account used to reach it; a new instance points at this
 * machine with empty credentials.
 */
using System;

namespace MivoVik
{
    /// <summary>
    /// The machine that WmiAccess connects to, and the account it connects with.
    /// </summary>
    public class ConnectionInfo
    {
        public string Address { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;

        /// <summary>
        /// This machine.
        /// </summary>
        public ConnectionInfo()
        {
            Address = ".";
        }

        public bool IsLocalHost
        {
            get
            {
                // A null Address is read as empty, so it counts as local instead of throwing.
                string address = Address ?? string.Empty;
                return address.Length == 0 || address == "." ||
                       string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(address, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
