// Stand-in for SQL Server: it journals the statements it receives and does not execute T-SQL.
// This file writes the journal, one text file per database in the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Appends batches, RPCs and bulk-loaded rows to &lt;dataFolder&gt;/&lt;database&gt;.journal.txt:
    /// "=== BATCH ok" or "=== BATCH failed 208 Invalid object name 'x'." and the statement text;
    /// "=== RPC ok" (or failed), the statement text and one "@name = value" line per parameter;
    /// "=== BULK table: Col1=value; Col2=value" per row.
    /// </summary>
    internal class Journal
    {
        private readonly string m_DataFolder;
        private readonly object m_Lock = new object();

        public Journal(string strDataFolder)
        {
            m_DataFolder = strDataFolder;
        }

        public string PathFor(string strDatabase)
        {
            return Path.Combine(m_DataFolder, strDatabase + ".journal.txt");
        }

        public void Batch(string strDatabase, string strText, string strError)
        {
            Append(strDatabase, Heading("BATCH", strError) + Environment.NewLine + strText + Environment.NewLine);
        }

        public void Rpc(string strDatabase, string strText, IList<KeyValuePair<string, object>> lstParameters, string strError)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Heading("RPC", strError)).Append(Environment.NewLine);
            sb.Append(strText).Append(Environment.NewLine);
            foreach (KeyValuePair<string, object> param in lstParameters)
            {
                sb.Append(param.Key).Append(" = ").Append(Format(param.Value)).Append(Environment.NewLine);
            }
            Append(strDatabase, sb.ToString());
        }

        public void BulkRows(string strDatabase, string strTable, IList<string> lstColumns, IList<object[]> lstRows)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object[] row in lstRows)
            {
                sb.Append("=== BULK ").Append(strTable).Append(": ");
                for (int i = 0; i < lstColumns.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append("; ");
                    }
                    sb.Append(lstColumns[i]).Append('=').Append(Format(row[i]));
                }
                sb.Append(Environment.NewLine);
            }
            Append(strDatabase, sb.ToString());
        }

        /// <summary>Strings as sent, numbers plain, datetime as yyyy-MM-dd HH:mm:ss, null as NULL.</summary>
        private static string Format(object value)
        {
            if (value == null)
            {
                return "NULL";
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Heading(string strKind, string strError)
        {
            return "=== " + strKind + " " + (strError == null ? "ok" : "failed " + strError);
        }

        private void Append(string strDatabase, string strText)
        {
            lock (m_Lock)
            {
                File.AppendAllText(PathFor(strDatabase), strText);
            }
        }
    }
}
