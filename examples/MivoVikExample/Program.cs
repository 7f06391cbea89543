/*
 * Runs each MivoVik facility once. It encrypts and decrypts the first argument, or "secret" when
 * none is given. It logs an info message, then an error after setting the event-log report level.
 * It prints WMI answers about this machine, then stops the logger.
 */
using System;
using System.Data;
using MivoVik;

// Example: MivoVik's encryption, logging to log4net and the event log, and WMI on this machine.
class Program
{
    static void Main(string[] args)
    {
        string text = args.Length > 0 ? args[0] : "secret";
        string encrypted = EncryptionManager.Encrypt(text);
        Console.WriteLine("Encrypted: " + encrypted);
        Console.WriteLine("Decrypted: " + EncryptionManager.Decrypt(encrypted));

        Logger.Info("Encrypted " + text.Length + " characters");
        EventLogWriter.EventViewerReportLevel = "Error";
        Logger.Error("Example error, also sent to the event log");

        WmiAccess wmi = new WmiAccess();
        Console.WriteLine("Server: " + wmi.GetServerName());
        Console.WriteLine("64-bit: " + wmi.Is64BitPlatform());
        // Each column is printed with its DataType name, so the types that WmiAccess chose for the
        // table appear next to the values.
        DataTable table = wmi.PerformQuery("Select Caption, Version, LastBootUpTime From Win32_OperatingSystem");
        foreach (DataRow row in table.Rows)
            foreach (DataColumn column in table.Columns)
                Console.WriteLine("{0} ({1}): {2}", column.ColumnName, column.DataType.Name, row[column]);
        Logger.StopLogger();
    }
}
