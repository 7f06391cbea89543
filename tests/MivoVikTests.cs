/*
 * Exercises EncryptionManager's string, byte and hex conversions, the Logger's file output with
 * stop, start and rotation, and EventLogWriter's forwarding of errors to the Application event
 * log. Forwarding depends on a static report level, which one test sets and restores. The log file
 * sits in the test output folder, and all tests share it. Using Machine runs its static
 * constructor, which points the event log at a folder under Machine.Root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MivoVik;
using Xunit;

public class MivoVikTests
{
    static MivoVikTests()
    {
        Directory.CreateDirectory(Machine.Root); // the tests' event log first
    }

    [Fact]
    public void EncryptsAndDecryptsStringsAndBytes()
    {
        string encrypted = EncryptionManager.Encrypt("Server Readiness");
        // Thirty-two hex digits stand for 16 bytes, the same length as the 16-byte UTF-8 text, yet
        // the next line expects them to differ from its plain hex.
        Assert.Equal(32, encrypted.Length);
        Assert.NotEqual(EncryptionManager.ConvertToHex(Encoding.UTF8.GetBytes("Server Readiness")), encrypted);
        Assert.Equal("Server Readiness", EncryptionManager.Decrypt(encrypted));
        // Decrypt is expected to accept lower-case hex and multi-byte UTF-8 text; ä takes two
        // bytes.
        Assert.Equal("äb", EncryptionManager.Decrypt(EncryptionManager.Encrypt("äb").ToLowerInvariant()));
        byte[] data = { 1, 2, 0xAB };
        Assert.Equal(data, EncryptionManager.Decrypt(EncryptionManager.Encrypt(data)));
        Assert.Equal("0102AB", EncryptionManager.ConvertToHex(data));
        Assert.Equal(data, EncryptionManager.ConvertFromHex("0102ab"));
        // ABC has an odd number of digits, and the next input has a non-hex digit.
        Assert.Throws<FormatException>(() => EncryptionManager.Decrypt("ABC"));
        Assert.Throws<FormatException>(() => EncryptionManager.Decrypt("0G"));
    }

    static string LogText(string file)
    {
        // FileShare.ReadWrite lets the test read the file while the logger still holds it open for
        // writing.
        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void LogsToTheConfiguredFileAndRotatesIt()
    {
        string log = Path.Combine(Machine.Bin, "MivoVik.log");
        string marker = Guid.NewGuid().ToString("N");
        Logger.Info("first " + marker);
        // The expected text fixes the configured line layout: the level, then SR Log, then the
        // message.
        Assert.Contains("INFO  SR Log - first " + marker, LogText(log));
        Logger.StopLogger();
        Logger.Warn("stopped " + marker);
        Logger.StartLogger();
        Logger.Debug("started " + marker);
        string text = LogText(log);
        // Nothing logged between StopLogger and StartLogger may reach the file.
        Assert.DoesNotContain("stopped " + marker, text);
        // Debug lines are expected to carry the calling class and method before the message.
        Assert.Contains("MivoVikTests.LogsToTheConfiguredFileAndRotatesIt: started " + marker, text);

        string[] before = Directory.GetFiles(Machine.Bin, "*.txt");
        Logger.ChangeLogFile(log);
        Logger.Info("rotated " + marker);
        // Rotating to the same path is expected to move the old content into exactly one new .txt
        // file in Bin; the set difference picks out that file.
        string aside = Directory.GetFiles(Machine.Bin, "*.txt").Except(before).Single();
        Assert.Contains("started " + marker, LogText(aside));
        // The live file starts afresh after rotation, so the first message now lives only in the
        // moved file.
        Assert.DoesNotContain("first " + marker, LogText(log));
        Assert.Contains("rotated " + marker, LogText(log));
    }

    [Fact]
    public void ErrorsReachTheEventLogWhenTheReportLevelMatches()
    {
        string marker = Guid.NewGuid().ToString("N");
        // Counts Application entries whose source is SR-General and whose message holds this run's
        // marker; the count is zero while that log does not exist.
        Func<int> entries = () => !EventLog.Exists("Application") ? 0 : new EventLog("Application").Entries.Cast<EventLogEntry>().Count(e => e.Message.Contains(marker) && e.Source == "SR-General");
        EventLogWriter.EventViewerReportLevel = "None";
        Logger.Error("not sent " + marker);
        Assert.Equal(0, entries());
        EventLogWriter.EventViewerReportLevel = "Error";
        try
        {
            Logger.Fatal("sent " + marker);
            Logger.Error("sent " + marker, new InvalidOperationException("cause"));
            Logger.Error(new StringBuilder("sent " + marker));
        }
        finally
        {
            // The report level is static, so it is reset even when a send throws; otherwise later
            // Error calls would reach the event log.
            EventLogWriter.EventViewerReportLevel = "None";
        }
        // All three calls reach the log at level Error: Fatal, and both Error overloads, with an
        // exception and with a StringBuilder.
        Assert.Equal(3, entries());
    }
}
