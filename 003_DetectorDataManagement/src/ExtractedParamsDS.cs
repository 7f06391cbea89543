/*
 * Holds extracted parameters in a typed DataSet with one string table of section, parameter and
 * value columns, keyed on the section and parameter pair. The DataSet constructor builds its one
 * table and registers it. The table's constructor defines the columns and the key. Its two
 * overrides make the table build every row as a ParamsTableRow, so NewRow and Rows.Find results
 * can be cast to that type. Each ParamsTableRow reads and writes its fields through the column
 * objects the table keeps.
 */
using System;
using System.Data;

namespace Detector.DataManagement
{
    /// <summary>
    /// Typed DataSet of extracted parameters: one table, ParamsTable, keyed on the section and
    /// parameter name pair.
    /// </summary>
    public class ExtractedParamsDS : DataSet
    {
        /// <summary>
        /// Created with the DataSet, so ParamsTable is never null and always returns the same
        /// instance that Tables holds.
        /// </summary>
        private readonly ParamsTableDataTable tableParamsTable = new ParamsTableDataTable();

        public ExtractedParamsDS()
        {
            DataSetName = "ExtractedParamsDS";
            // Once added here, the table belongs to this DataSet, and ADO.NET throws if the same
            // instance is added to another DataSet.
            Tables.Add(tableParamsTable);
        }

        public ParamsTableDataTable ParamsTable { get { return tableParamsTable; } }

        public class ParamsTableDataTable : DataTable
        {
            public ParamsTableDataTable() : base("ParamsTable")
            {
                // Columns.Add returns the new column, which is kept so the row properties can
                // index by DataColumn rather than look the column up by name on each access.
                SectionNameColumn = Columns.Add("SectionName", typeof(string));
                ParamNameColumn = Columns.Add("ParamName", typeof(string));
                ValueColumn = Columns.Add("Value", typeof(string));
                // Setting the key makes Rows.Find work and makes both key columns unique as a pair
                // and non-null; Value is not part of the key and may hold DBNull.
                PrimaryKey = new[] { SectionNameColumn, ParamNameColumn };
            }

            public DataColumn SectionNameColumn { get; private set; }
            public DataColumn ParamNameColumn { get; private set; }
            public DataColumn ValueColumn { get; private set; }

            public ParamsTableRow FindBySectionNameParamName(string sectionName, string paramName)
            {
                // Find takes the key values in PrimaryKey order, section first; with no matching
                // row it returns null, and casting null still gives null.
                return (ParamsTableRow)Rows.Find(new object[] { sectionName, paramName });
            }

            public ParamsTableRow AddParamsTableRow(string sectionName, string paramName, string value)
            {
                ParamsTableRow row = (ParamsTableRow)NewRow();
                // ItemArray fills columns by position, so this order must stay the order in which
                // the constructor added the columns.
                row.ItemArray = new object[] { sectionName, paramName, value };
                // Adding ("Processing", "Mode") when that pair is already present throws
                // ConstraintException, and the new row is left out of the table.
                Rows.Add(row);
                return row;
            }

            protected override Type GetRowType()
            {
                return typeof(ParamsTableRow);
            }

            /// <summary>
            /// Every row the table creates comes from here, including rows made while loading data,
            /// which is what makes the ParamsTableRow casts valid.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ParamsTableRow(builder);
            }
        }

        public class ParamsTableRow : DataRow
        {
            private readonly ParamsTableDataTable table;

            internal ParamsTableRow(DataRowBuilder builder) : base(builder)
            {
                // Caches the owning table so each property can reach its column objects without
                // casting Table on every access.
                table = (ParamsTableDataTable)Table;
            }

            public string SectionName
            {
                get { return (string)this[table.SectionNameColumn]; }
                set { this[table.SectionNameColumn] = value; }
            }

            public string ParamName
            {
                get { return (string)this[table.ParamNameColumn]; }
                set { this[table.ParamNameColumn] = value; }
            }

            /// <summary>
            /// Throws StrongTypingException when the value is null; check IsValueNull first.
            /// </summary>
            public string Value
            {
                get
                {
                    // Checking first means a DBNull value throws StrongTypingException, which
                    // names the column, rather than the InvalidCastException the string cast below
                    // would throw.
                    if (IsValueNull()) throw new StrongTypingException("The value for column 'Value' in table 'ParamsTable' is DBNull.", null);
                    return (string)this[table.ValueColumn];
                }
                set { this[table.ValueColumn] = value; }
            }

            public bool IsValueNull()
            {
                return IsNull(table.ValueColumn);
            }
        }
    }
}
