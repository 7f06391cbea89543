/*
 * Keeps named parameters grouped by section in one typed dataset table, one row per section and
 * name pair, with insert, update, delete and lookup over it. Every method works on the single
 * paramsDs instance. Lookups by pair use FindBySectionNameParamName, and section-wide reads use
 * Select or a sorted DataView. The read methods leave out rows marked deleted. The table can be
 * written as INI-style text or as XML, and reloading from XML replaces all current rows.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using MivoVik;

namespace Detector.DataManagement
{
    /// <summary>
    /// Stores acquisition parameters and extracted parameters.
    /// Data is stored in dataset that can be exported to xml.
    /// Structure: | Section | Param Name | Value |
    /// For example: [Processing], "Quick Anlaysis Threshold", 3
    /// </summary>
    public class ExtractedParamsTableWrap
    {
        /// <summary>
        /// The wrapper owns this dataset. ParamsDs hands out the same instance, so callers who
        /// change it change what every method here reads.
        /// </summary>
        private ExtractedParamsDS paramsDs = new ExtractedParamsDS();
        public ExtractedParamsDS ParamsDs { get { return paramsDs; } }

        #region Public

        /// <summary>
        /// Constructor
        /// </summary>
        public ExtractedParamsTableWrap()
        {
        }

        /// <summary>
        /// Upsert keyed on the section and name pair: an existing row gets its value overwritten in
        /// place, otherwise a new row is added.
        /// </summary>
        public void InsertParam(string section, string param, string value)
        {
            ExtractedParamsDS.ParamsTableRow p =
                ParamsDs.ParamsTable.FindBySectionNameParamName(section, param);
            if (p == null)
                ParamsDs.ParamsTable.AddParamsTableRow(section, param, value);
            else
                p.Value = value;
        }

        public void InsertParam(ParamItem item)
        {
            // A ConstraintException from the table is swallowed, so a rejected item is simply not
            // stored and the caller gets no signal.
            try
            {
                InsertParam(item.Section, item.Parameter, item.Value);
            }
            catch (ConstraintException)
            {
            }
        }

        public void ChangeParam(string section, string param, string value)
        {
            // The initial value is never read; it is overwritten by GetParam before use.
            string strValue = string.Empty;
            try
            {
                strValue = GetParam(section, param);
                // GetParam returns null only when the pair is absent, so an existing row is
                // deleted first and InsertParam then adds a fresh one. Constraint failures along
                // the way are swallowed.
                if (strValue != null)
                    DeleteParam(section, param);
                InsertParam(section, param, value);

            }
            catch (ConstraintException)
            {
            }
        }

        public void DeleteParam(string section, string param)
        {
            ExtractedParamsDS.ParamsTableRow p =
                ParamsDs.ParamsTable.FindBySectionNameParamName(section, param);
            if (p != null)
            {
                // The indexer yields DBNull rather than null for an empty value, so any row found
                // passes this check. Delete marks an accepted row as Deleted and removes a newly
                // added one outright.
                if (p[ParamsDs.ParamsTable.ValueColumn.ColumnName] != null)
                    p.Delete();
            }
        }

        public string GetParam(string section, string param)
        {
            ExtractedParamsDS.ParamsTableRow p =
                ParamsDs.ParamsTable.FindBySectionNameParamName(section, param);
            if (p != null)
            {
                // A DBNull value passes this check and its ToString gives an empty string, so null
                // means only that the pair was not found.
                if (p[ParamsDs.ParamsTable.ValueColumn.ColumnName] != null)
                    return p[ParamsDs.ParamsTable.ValueColumn.ColumnName].ToString();
            }
            return null;
        }

        public Hashtable GetDetectionTable()
        {
            Hashtable rt = new Hashtable();
            // Rows deleted but not yet accepted are still in Rows and cannot be read, so they are
            // skipped and only live rows are returned.
            foreach (DataRow drRow in ParamsDs.ParamsTable.Rows)
            {
                ExtractedParamsDS.ParamsTableRow row = drRow as ExtractedParamsDS.ParamsTableRow;
                if (row != null && row.RowState != DataRowState.Deleted)
                {
                    // The result maps section to an inner Hashtable of name to value. A null value
                    // is stored as an empty string.
                    if (!rt.Contains(row.SectionName))
                    {
                        Hashtable hParam = new Hashtable();

                        hParam[row.ParamName] =
                        row.IsValueNull() ? string.Empty : row.Value;

                        rt.Add(row.SectionName, hParam);
                    }
                    else
                    {
                        Hashtable hParam = rt[row.SectionName] as Hashtable;
                        if (hParam != null)
                            hParam[row.ParamName] =
                                row.IsValueNull() ? string.Empty : row.Value;
                    }
                }
            }
            return rt;
        }

        public Hashtable GetSections()
        {
            Hashtable rt = new Hashtable();
            foreach (DataRow drRow in ParamsDs.ParamsTable.Rows)
            {
                ExtractedParamsDS.ParamsTableRow row = drRow as ExtractedParamsDS.ParamsTableRow;
                if (row != null && row.RowState != DataRowState.Deleted)
                {
                    // The Hashtable acts as a set: each distinct live section name is stored as
                    // both key and value.
                    if (!rt.Contains(row.SectionName))
                    {
                        rt.Add(row.SectionName, row.SectionName);
                    }
                }
            }
            return rt;
        }

        public Hashtable GetParams(string section)
        {
            // Single quotes are doubled to escape them inside the filter expression, and a null
            // section is matched as an empty name. Select by default returns only current rows, so
            // deleted rows are left out.
            ExtractedParamsDS.ParamsTableRow[] rows =
                paramsDs.ParamsTable.Select("[" + paramsDs.ParamsTable.SectionNameColumn.ColumnName +
                                            "] = '" + (section ?? string.Empty).Replace("'", "''") + "'") as ExtractedParamsDS.ParamsTableRow[];

            Hashtable rt = new Hashtable();
            foreach (ExtractedParamsDS.ParamsTableRow row in rows)
            {
                // If a name occurs twice, only the first row returned keeps its value.
                if (!rt.Contains(row.ParamName))
                    rt.Add(row.ParamName, row.Value);
            }
            return rt;
        }

        public string GetParamSubString(string section, string subString)
        {
            ExtractedParamsDS.ParamsTableRow[] rows =
                paramsDs.ParamsTable.Select("[" + paramsDs.ParamsTable.SectionNameColumn.ColumnName +
                                            "] = '" + (section ?? string.Empty).Replace("'", "''") + "'") as ExtractedParamsDS.ParamsTableRow[];

            foreach (ExtractedParamsDS.ParamsTableRow row in rows)
            {
                // This is a case-sensitive, culture-aware IndexOf. The first matching row from
                // Select wins, and null means no name contained subString.
                if (row.ParamName.IndexOf(subString) != -1)
                {
                    return row.Value;
                }
            }
            return null;
        }

        public string ExportToIni()
        {
            DataView view = new DataView(ParamsDs.ParamsTable);
            StringBuilder sb = new StringBuilder();
            // Starting from an empty string means rows whose section name is empty get no header
            // line.
            string section = "";
            view.Sort = paramsDs.ParamsTable.SectionNameColumn.ColumnName + " ASC";
            // Sorting by section groups rows so each header is written once. For example, rows
            // (B,x,1) and (A,y,2) become "[A]", "y=2", "[B]", "x=1", each ended by CRLF. Order
            // within a section is not set by the sort.
            foreach (DataRowView rowView in view)
            {
                DataRow row = rowView.Row;
                if (section != row[paramsDs.ParamsTable.SectionNameColumn.ColumnName].ToString())
                {
                    section = row[paramsDs.ParamsTable.SectionNameColumn.ColumnName].ToString();
                    sb.Append("[" + section + "]\r\n");
                }
                sb.Append(row[paramsDs.ParamsTable.ParamNameColumn.ColumnName].ToString());
                sb.Append("=");
                sb.Append(row[paramsDs.ParamsTable.ValueColumn.ColumnName].ToString());
                sb.Append("\r\n");
            }
            Logger.Debug("File was exported to ini");
            return sb.ToString();
        }

        /// <summary>
        /// Export dataset to XML
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>true on success</returns>
        public bool ExportToXMLFile(string fileName)
        {
            try
            {
                // Any existing file is removed before writing. Only ConstraintException is caught
                // here; I/O errors reach the caller.
                if (System.IO.File.Exists(fileName))
                    System.IO.File.Delete(fileName);
                ParamsDs.WriteXml(fileName);
                return true;
            }
            catch (ConstraintException)
            {
                Logger.Warn(string.Format("Failed to write table to XML: {0}", fileName));
                return false;
            }
        }

        /// <summary>
        /// Import table from xml
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>true on success</returns>
        public bool ImportFromXMLFile(string fileName)
        {
            try
            {
                // A missing file is reported before anything is cleared, so the current rows stay
                // intact.
                if (!System.IO.File.Exists(fileName))
                {
                    string str = string.Format("Failed to Import detector XML {0} file not found", fileName);
                    Logger.Fatal(str);
                    return false;
                }
                // Clear runs first so the file's rows replace rather than merge with existing
                // ones. If ReadXml then fails, the table may be left empty or partly loaded, and
                // false is returned.
                ParamsDs.Clear();
                ParamsDs.ReadXml(fileName);
                return true;
            }
            catch (Exception ex)
            {
                string str = string.Format("Failed to Import detector XML : {0}", ex.Message);
                Logger.Error(str, ex);
                return false;
            }
        }
        #endregion

        #region Private
        #endregion

    }
}
