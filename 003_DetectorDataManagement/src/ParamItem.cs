/*
 * Holds one section, parameter name and value triple, which
 * ExtractedParamsTableWrap.InsertParam(ParamItem) stores as a table row.
 */
namespace Detector.DataManagement
{
    public class ParamItem
    {
        public string Section { get; set; }
        public string Parameter { get; set; }
        public string Value { get; set; }
        public ParamItem()
        {

        }
        public ParamItem(string section, string param, string value)
        {
            Section = section;
            Parameter = param;
            Value = value;
        }
    }
}
