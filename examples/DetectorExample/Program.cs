/*
 * Fills an ExtractedParamsTableWrap with parameters, including a key inserted twice, a changed
 * value and a deleted entry. It prints the table as a nested section-to-parameter Hashtable, a
 * substring lookup and INI text. It then writes the table to an XML file, reads that file into a
 * new wrapper and prints the Gain value read back.
 */
using System;
using System.Collections;
using Detector.DataManagement;

// Example: Detector.DataManagement's parameter table, its INI export and its XML round trip.
class Program
{
    static void Main(string[] args)
    {
        // With no argument, the XML file is params.xml in the working directory.
        string xmlFile = args.Length > 0 ? args[0] : "params.xml";
        ExtractedParamsTableWrap table = new ExtractedParamsTableWrap();
        table.InsertParam("Processing", "Quick Analysis Threshold", "3");
        table.InsertParam("Processing", "Quick Analysis Threshold", "4");
        table.InsertParam(new ParamItem("Processing", "Mode", "Fast"));
        table.InsertParam("Acquisition", "Exposure", "100");
        table.InsertParam("Acquisition", "Gain", "2");
        table.ChangeParam("Acquisition", "Gain", "8");
        table.DeleteParam("Processing", "Mode");

        Hashtable detection = table.GetDetectionTable();
        // Hashtable enumeration has no defined order, so sections and the parameters within them
        // may print in any order.
        foreach (DictionaryEntry section in detection)
            foreach (DictionaryEntry param in (Hashtable)section.Value)
                Console.WriteLine("{0} / {1} = {2}", section.Key, param.Key, param.Value);
        Console.WriteLine("Threshold: " + table.GetParamSubString("Processing", "Threshold"));
        Console.Write(table.ExportToIni());

        Console.WriteLine("Exported to {0}: {1}", xmlFile, table.ExportToXMLFile(xmlFile));
        ExtractedParamsTableWrap imported = new ExtractedParamsTableWrap();
        Console.WriteLine("Imported: {0}, Gain = {1}", imported.ImportFromXMLFile(xmlFile), imported.GetParam("Acquisition", "Gain"));
    }
}
