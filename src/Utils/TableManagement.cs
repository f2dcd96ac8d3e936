using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;

namespace Vallator.QUANOMEX.Utils
{
    public enum LoopPresentation
    {
        STANDARD = 0
    }

    public enum LoopsPerPanel
    {
        DEFAULT = 0
    }

    [Flags]
    public enum MapIconLabelFlags
    {
        DESC = 1
    }

    /// <summary>
    /// One column of a table: its name, type, default value and whether it is the auto-increment key.
    /// </summary>
    public class ColumnProperties
    {
        public string Name;
        public DataType Type = DataType.Varchar;
        public string Default;
        public bool PrimaryKey;

        public ColumnProperties(string sName)
        {
            Name = sName;
        }

        public void KeyAutoIncreement()
        {
            Type = DataType.Integer;
            PrimaryKey = true;
        }

        public void IntegerColumn(int nDefault)
        {
            Type = DataType.Integer;
            Default = nDefault.ToString();
        }

        public void VarcharColumn(string sDefault)
        {
            Type = DataType.Varchar;
            Default = sDefault;
        }

        /// <summary>
        /// Builds the column clause for CREATE or ALTER. For example, IntegerColumn(5) on Count
        /// yields "Count" INTEGER DEFAULT 5, while VarcharColumn("it's") yields a VARCHAR clause
        /// with DEFAULT 'it''s', the quote doubled for SQL; a primary key ignores Type and Default.
        /// </summary>
        internal string Definition()
        {
            if (PrimaryKey)
                return "\"" + Name + "\" INTEGER PRIMARY KEY AUTOINCREMENT";

            string sDef = "\"" + Name + "\" " + Type.ToString().ToUpper();
            if (Default != null)
            {
                if (Type == DataType.Integer || Type == DataType.Bit || Type == DataType.Double)
                    sDef += " DEFAULT " + Default;
                else
                    sDef += " DEFAULT '" + Default.Replace("'", "''") + "'";
            }
            return sDef;
        }
    }

    public class TableProperties
    {
        public string Name;
        public List<ColumnProperties> Columns;

        public TableProperties(string sName, List<ColumnProperties> columns)
        {
            Name = sName;
            Columns = columns;
        }
    }

    /// <summary>
    /// Keeps a table in step with its definition: it makes a table that is missing and adds the
    /// columns an existing one lacks.
    /// </summary>
    public static class TableManagement
    {
        public enum TableOperation
        {
            NONE = 0,           // failure
            MAKE_NEW = 1,
            COLUMNS_ADDED = 2,
            UNCHANGED = 3
        }

        /// <summary>
        /// Gives a fixed-width year-month-day hour:minute:second text with a 24-hour clock, so
        /// stored values sort in time order as strings.
        /// </summary>
        public static string FormatDateTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static int MakeAndCompareTable(SQLiteConnection sqlDB, TableProperties table)
        {
            try
            {
                List<string> listExisting = new List<string>();
                using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA table_info(\"" + table.Name + "\")", sqlDB))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        listExisting.Add(reader["name"].ToString());
                }

                if (listExisting.Count == 0)
                {
                    string sSQL = "CREATE TABLE \"" + table.Name + "\" (" + string.Join(", ", table.Columns.Select(c => c.Definition())) + ")";
                    using (SQLiteCommand cmd = new SQLiteCommand(sSQL, sqlDB))
                        cmd.ExecuteNonQuery();
                    return (int)TableOperation.MAKE_NEW;
                }

                TableOperation op = TableOperation.UNCHANGED;
                foreach (ColumnProperties column in table.Columns)
                {
                    // Names are compared case-insensitively, as SQLite treats column names, so a
                    // column that differs only in case is not added a second time.
                    if (listExisting.Contains(column.Name, StringComparer.OrdinalIgnoreCase))
                        continue;
                    using (SQLiteCommand cmd = new SQLiteCommand("ALTER TABLE \"" + table.Name + "\" ADD COLUMN " + column.Definition(), sqlDB))
                        cmd.ExecuteNonQuery();
                    // The result stays UNCHANGED unless at least one ALTER ran. A failure partway
                    // through leaves the columns already added in place and returns NONE.
                    op = TableOperation.COLUMNS_ADDED;
                }
                return (int)op;
            }
            catch (Exception ex)
            {
                Trace.TraceError("TableManagement.MakeAndCompareTable: '" + table.Name + "' " + ex.Message);
                return (int)TableOperation.NONE;
            }
        }
    }
}
