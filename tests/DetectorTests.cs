/*
 * Checks the Detector parameter table wrapper. Each test builds a fresh three-entry sample through
 * Sample, so edits in one test never reach another. The tests edit the sample, read it back as
 * nested Hashtables keyed by section and then key, export it as INI text, and round-trip it
 * through an XML file. Only the XML test touches disk, in a unique folder from Machine.NewDir.
 */
using System.Collections;
using System.Linq;
using System.IO;
using Detector.DataManagement;
using Xunit;

public class DetectorTests
{
    static ExtractedParamsTableWrap Sample()
    {
        // Builds two Processing entries and one Acquisition entry, using both InsertParam
        // overloads, so every test starts from three rows.
        ExtractedParamsTableWrap table = new ExtractedParamsTableWrap();
        table.InsertParam("Processing", "Quick Analysis Threshold", "3");
        table.InsertParam(new ParamItem("Processing", "Mode", "Fast"));
        table.InsertParam("Acquisition", "Gain", "2");
        return table;
    }

    [Fact]
    public void InsertChangeDeleteAndGetEntries()
    {
        ExtractedParamsTableWrap table = Sample();
        // Inserting an existing section and key is expected to replace the value rather than add a
        // second row.
        table.InsertParam("Acquisition", "Gain", "4");
        Assert.Equal("4", table.GetParam("Acquisition", "Gain"));
        table.ChangeParam("Acquisition", "Gain", "8");
        // ChangeParam on a key that does not exist is expected to add it.
        table.ChangeParam("Acquisition", "Exposure", "100");
        table.DeleteParam("Processing", "Mode");
        Assert.Equal("8", table.GetParam("Acquisition", "Gain"));
        Assert.Equal("100", table.GetParam("Acquisition", "Exposure"));
        Assert.Null(table.GetParam("Processing", "Mode"));
        Assert.Null(table.GetParam("Nowhere", "Gain"));
        // Three rows: the sample's three, plus Exposure, minus Mode. The deleted Mode row leaves
        // Rows entirely because it was never accepted, which is how DataRow.Delete treats added
        // rows.
        Assert.Equal(3, table.ParamsDs.ParamsTable.Rows.Count);
    }

    [Fact]
    public void ReadsTheEntriesBackAsTables()
    {
        ExtractedParamsTableWrap table = Sample();
        Hashtable detection = table.GetDetectionTable();
        Assert.Equal("3", ((Hashtable)detection["Processing"])["Quick Analysis Threshold"]);
        Assert.Equal("2", ((Hashtable)detection["Acquisition"])["Gain"]);
        // SortedList orders the section keys alphabetically, so the assertion does not depend on
        // Hashtable order.
        Assert.Equal(new[] { "Acquisition", "Processing" }, new SortedList(table.GetSections()).Keys);
        Hashtable processing = table.GetParams("Processing");
        Assert.Equal(2, processing.Count);
        Assert.Equal("Fast", processing["Mode"]);
        Assert.Empty(table.GetParams("Nowhere"));
        // The substring lookup is case-sensitive: Threshold finds Quick Analysis Threshold, but
        // threshold finds nothing.
        Assert.Equal("3", table.GetParamSubString("Processing", "Threshold"));
        Assert.Null(table.GetParamSubString("Processing", "threshold"));

        table.ParamsDs.AcceptChanges(); // accepted rows stay in Rows once deleted
        table.DeleteParam("Processing", "Mode");
        table.ChangeParam("Acquisition", "Gain", "5");
        Assert.Equal("5", ((Hashtable)table.GetDetectionTable()["Acquisition"])["Gain"]);
        // Mode now stays in Rows in the Deleted state, so the readers must skip deleted rows.
        // Processing still counts as a section through its remaining entry.
        Assert.Equal(2, table.GetSections().Count);
    }

    [Fact]
    public void ExportsToIni()
    {
        ExtractedParamsTableWrap table = Sample();
        table.DeleteParam("Processing", "Mode");
        // Sections come out alphabetically, Acquisition first even though Processing was inserted
        // first, with CRLF line ends.
        Assert.Equal("[Acquisition]\r\nGain=2\r\n[Processing]\r\nQuick Analysis Threshold=3\r\n", table.ExportToIni());
    }

    [Fact]
    public void ExportsToXmlAndImportsItAgain()
    {
        string file = Path.Combine(Machine.NewDir("d4"), "params.xml");
        Assert.True(Sample().ExportToXMLFile(file));
        ExtractedParamsTableWrap imported = new ExtractedParamsTableWrap();
        // The import is expected to replace this existing content, not merge with it.
        imported.InsertParam("Old", "Entry", "gone");
        Assert.True(imported.ImportFromXMLFile(file));
        Assert.Null(imported.GetParam("Old", "Entry"));
        Assert.Equal("Fast", imported.GetParam("Processing", "Mode"));
        // Adds up the entry counts of all sections: three, as in the sample.
        Assert.Equal(3, imported.GetDetectionTable().Values.Cast<Hashtable>().Sum(h => h.Count));
        // A missing file is expected to return false rather than throw.
        Assert.False(imported.ImportFromXMLFile(file + ".missing"));
    }
}
