// Stand-in for SQL Server: it journals the statements it receives and does not execute T-SQL.
// This file keeps the catalog: the tables and columns that CREATE TABLE statements name, per database,
// in <dataFolder>/<database>.catalog.txt, and checks the tables a statement reads or writes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    internal class ColumnDef
    {
        public string Name;
        public string Type;         // lower case, no spaces: int, bigint, datetime, nvarchar(256), nvarchar(max), ...
        public bool Identity;
        public bool Nullable = true;
    }

    internal class TableDef
    {
        public string Name;
        public List<ColumnDef> Columns = new List<ColumnDef>();
    }

    /// <summary>
    /// File format, one table after another:
    ///   TABLE tblODErrorInfo
    ///     [Id] int IDENTITY NOT NULL
    ///     [ProfileId] int NULL
    /// </summary>
    internal class Catalog
    {
        private static readonly HashSet<string> s_NotTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FROM", "INTO", "TOP", "SET", "WHERE", "SELECT", "VALUES", "AS", "OUTPUT", "WITH", "STATISTICS",
            "DEFAULT", "EXEC", "EXECUTE", "OPENROWSET", "OPENQUERY", "OPENXML", "OPENJSON", "OPENDATASOURCE",
            "AND", "OR", "ON", "BEGIN", "END", "NULL", "NOT"
        };

        private static readonly HashSet<string> s_OldSystemTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "sysobjects", "syscolumns", "sysindexes", "sysdatabases", "sysusers", "systypes", "syscomments"
        };

        private readonly string m_DataFolder;
        private readonly object m_Lock = new object();
        private readonly Dictionary<string, Dictionary<string, TableDef>> m_Databases =
            new Dictionary<string, Dictionary<string, TableDef>>(StringComparer.OrdinalIgnoreCase);

        public Catalog(string strDataFolder)
        {
            m_DataFolder = strDataFolder;
        }

        public string PathFor(string strDatabase)
        {
            return Path.Combine(m_DataFolder, Journal.FileName(strDatabase) + ".catalog.txt");
        }

        public TableDef Find(string strDatabase, string strTable)
        {
            lock (m_Lock)
            {
                TableDef table;
                return Tables(strDatabase).TryGetValue(strTable, out table) ? table : null;
            }
        }

        /// <summary>
        /// Walks a batch or statement in order: a CREATE TABLE adds its table (a known table stays as it is);
        /// the first table in FROM, INTO, UPDATE or DELETE that is not known stops the walk.
        /// Returns that table's name, or null when all are known.
        /// </summary>
        public string Apply(string strDatabase, string strSql)
        {
            List<SqlToken> lstTokens = SqlToken.Split(strSql);
            List<TableDef> lstCreated = new List<TableDef>();
            string strUnknown = null;
            for (int i = 0; i < lstTokens.Count && strUnknown == null; i++)
            {
                SqlToken token = lstTokens[i];
                if (token.IsWord("CREATE") && i + 1 < lstTokens.Count && lstTokens[i + 1].IsWord("TABLE"))
                {
                    TableDef table = ParseCreateTable(lstTokens, i + 2, out i);
                    if (table != null && !table.Name.StartsWith("#"))
                    {
                        lstCreated.Add(table);
                    }
                }
                else if (token.IsWord("FROM") || token.IsWord("INTO") || token.IsWord("UPDATE") || token.IsWord("DELETE"))
                {
                    if (i + 1 >= lstTokens.Count || !lstTokens[i + 1].IsName || (!lstTokens[i + 1].Quoted && s_NotTables.Contains(lstTokens[i + 1].Text)))
                    {
                        continue;
                    }
                    int nEnd;
                    string strDbPart;
                    string strTable = ReadName(lstTokens, i + 1, out nEnd, out strDbPart);
                    if (token.IsWord("FROM") && nEnd < lstTokens.Count && lstTokens[nEnd].Text == "(")
                    {
                        continue;   // a table-valued function
                    }
                    if (strTable != null && !IsKnown(strDbPart ?? strDatabase, strTable, lstCreated))
                    {
                        strUnknown = strTable;
                    }
                }
            }
            if (lstCreated.Count > 0)
            {
                Add(strDatabase, lstCreated);
            }
            return strUnknown;
        }

        /// <summary>
        /// The table named at lstTokens[nStart], brackets and a dbo. prefix stripped; null for @variables,
        /// #temporary tables and system tables. strDbPart is the database of a three-part name.
        /// </summary>
        public static string ReadName(List<SqlToken> lstTokens, int nStart, out int nEnd, out string strDbPart)
        {
            List<string> lstParts = new List<string>();
            int i = nStart;
            while (i < lstTokens.Count && (lstTokens[i].IsName || lstTokens[i].Text == "."))
            {
                if (lstTokens[i].Text == ".")
                {
                    if (lstParts.Count == 0 || lstTokens[i - 1].Text == ".")
                    {
                        lstParts.Add("");
                    }
                }
                else
                {
                    if (i > nStart && lstTokens[i - 1].Text != ".")
                    {
                        break;
                    }
                    lstParts.Add(lstTokens[i].Text);
                }
                i++;
            }
            nEnd = i;
            strDbPart = null;
            if (lstParts.Count == 0)
            {
                return null;
            }
            string strName = lstParts[lstParts.Count - 1];
            string strSchema = lstParts.Count > 1 ? lstParts[lstParts.Count - 2] : "";
            if (lstParts.Count > 2 && lstParts[lstParts.Count - 3] != "")
            {
                strDbPart = lstParts[lstParts.Count - 3];
            }
            if (strName.StartsWith("@") || strName.StartsWith("#") || strName == "")
            {
                return null;
            }
            if (strSchema.Equals("sys", StringComparison.OrdinalIgnoreCase)
                || strSchema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)
                || ((strSchema == "" || strSchema.Equals("dbo", StringComparison.OrdinalIgnoreCase)) && s_OldSystemTables.Contains(strName)))
            {
                return null;
            }
            if (strSchema == "" || strSchema.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            {
                return strName;
            }
            return strSchema + "." + strName;
        }

        private bool IsKnown(string strDatabase, string strTable, List<TableDef> lstCreated)
        {
            return lstCreated.Any(t => t.Name.Equals(strTable, StringComparison.OrdinalIgnoreCase)) || Find(strDatabase, strTable) != null;
        }

        private static TableDef ParseCreateTable(List<SqlToken> lstTokens, int nStart, out int nLast)
        {
            int nEnd;
            string strDbPart;
            string strName = ReadName(lstTokens, nStart, out nEnd, out strDbPart);
            nLast = nEnd - 1;
            if (strName == null || nEnd >= lstTokens.Count || lstTokens[nEnd].Text != "(")
            {
                return null;
            }
            TableDef table = new TableDef { Name = strName };
            List<SqlToken> lstItem = new List<SqlToken>();
            int nDepth = 0;
            for (int i = nEnd + 1; i < lstTokens.Count; i++)
            {
                string strText = lstTokens[i].Quoted ? null : lstTokens[i].Text;
                if (nDepth == 0 && (strText == "," || strText == ")"))
                {
                    ColumnDef column = ParseColumn(lstItem);
                    if (column != null)
                    {
                        table.Columns.Add(column);
                    }
                    lstItem.Clear();
                    if (strText == ")")
                    {
                        nLast = i;
                        break;
                    }
                    continue;
                }
                nDepth += strText == "(" ? 1 : strText == ")" ? -1 : 0;
                lstItem.Add(lstTokens[i]);
            }
            return table;
        }

        private static ColumnDef ParseColumn(List<SqlToken> lstItem)
        {
            if (lstItem.Count < 2 || !lstItem[0].IsName || !lstItem[1].IsName || lstItem[1].IsWord("AS"))
            {
                return null;    // a table constraint, or a computed column
            }
            string strFirst = lstItem[0].Quoted ? "" : lstItem[0].Text.ToUpperInvariant();
            if (strFirst == "CONSTRAINT" || strFirst == "PRIMARY" || strFirst == "UNIQUE" || strFirst == "FOREIGN"
                || strFirst == "CHECK" || strFirst == "INDEX" || strFirst == "PERIOD")
            {
                return null;
            }
            ColumnDef column = new ColumnDef { Name = lstItem[0].Text, Type = lstItem[1].Text.ToLowerInvariant() };
            int i = 2;
            if (i < lstItem.Count && lstItem[i].Text == "(")
            {
                StringBuilder sb = new StringBuilder("(");
                for (i++; i < lstItem.Count && lstItem[i].Text != ")"; i++)
                {
                    sb.Append(lstItem[i].Text.ToLowerInvariant());
                }
                column.Type += sb.Append(")").ToString();
            }
            for (; i < lstItem.Count; i++)
            {
                if (lstItem[i].IsWord("IDENTITY"))
                {
                    column.Identity = true;
                }
                else if (lstItem[i].IsWord("NOT") && i + 1 < lstItem.Count && lstItem[i + 1].IsWord("NULL"))
                {
                    column.Nullable = false;
                }
            }
            return column;
        }

        private Dictionary<string, TableDef> Tables(string strDatabase)
        {
            Dictionary<string, TableDef> dicTables;
            if (!m_Databases.TryGetValue(strDatabase, out dicTables))
            {
                dicTables = Load(PathFor(strDatabase));
                m_Databases[strDatabase] = dicTables;
            }
            return dicTables;
        }

        private void Add(string strDatabase, List<TableDef> lstCreated)
        {
            lock (m_Lock)
            {
                Dictionary<string, TableDef> dicTables = Tables(strDatabase);
                bool bChanged = false;
                foreach (TableDef table in lstCreated)
                {
                    if (!dicTables.ContainsKey(table.Name))
                    {
                        dicTables[table.Name] = table;
                        bChanged = true;
                    }
                }
                if (bChanged)
                {
                    Save(PathFor(strDatabase), dicTables.Values);
                }
            }
        }

        private static Dictionary<string, TableDef> Load(string strPath)
        {
            Dictionary<string, TableDef> dicTables = new Dictionary<string, TableDef>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(strPath))
            {
                return dicTables;
            }
            TableDef table = null;
            foreach (string strLine in File.ReadAllLines(strPath))
            {
                if (strLine.StartsWith("TABLE "))
                {
                    table = new TableDef { Name = strLine.Substring(6).Trim() };
                    dicTables[table.Name] = table;
                }
                else if (table != null && strLine.Trim().StartsWith("["))
                {
                    string strRest = strLine.Trim();
                    int nClose = strRest.IndexOf("] ", StringComparison.Ordinal);
                    string[] arrWords = strRest.Substring(nClose + 2).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    table.Columns.Add(new ColumnDef
                    {
                        Name = strRest.Substring(1, nClose - 1),
                        Type = arrWords[0],
                        Identity = arrWords.Contains("IDENTITY"),
                        Nullable = !arrWords.Contains("NOT")
                    });
                }
            }
            return dicTables;
        }

        private static void Save(string strPath, IEnumerable<TableDef> tables)
        {
            StringBuilder sb = new StringBuilder();
            foreach (TableDef table in tables)
            {
                sb.Append("TABLE ").Append(table.Name).Append(Environment.NewLine);
                foreach (ColumnDef column in table.Columns)
                {
                    sb.Append("    [").Append(column.Name).Append("] ").Append(column.Type)
                        .Append(column.Identity ? " IDENTITY" : "")
                        .Append(column.Nullable ? " NULL" : " NOT NULL")
                        .Append(Environment.NewLine);
                }
            }
            File.WriteAllText(strPath, sb.ToString());
        }
    }

    /// <summary>
    /// A word, a [quoted] or "quoted" name, a string literal or one punctuation character of T-SQL text;
    /// comments and white space are dropped.
    /// </summary>
    internal class SqlToken
    {
        public string Text;
        public bool Quoted;
        public bool IsString;
        public bool IsName;

        public bool IsWord(string strWord)
        {
            return IsName && !Quoted && Text.Equals(strWord, StringComparison.OrdinalIgnoreCase);
        }

        public static List<SqlToken> Split(string strSql)
        {
            List<SqlToken> lstTokens = new List<SqlToken>();
            int i = 0;
            int n = strSql.Length;
            while (i < n)
            {
                char c = strSql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '-' && i + 1 < n && strSql[i + 1] == '-')
                {
                    while (i < n && strSql[i] != '\n')
                    {
                        i++;
                    }
                }
                else if (c == '/' && i + 1 < n && strSql[i + 1] == '*')
                {
                    int nClose = strSql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = nClose < 0 ? n : nClose + 2;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && strSql[i + 1] == '\''))
                {
                    i = ReadQuoted(strSql, c == '\'' ? i : i + 1, '\'', out string strText);
                    lstTokens.Add(new SqlToken { Text = strText, IsString = true });
                }
                else if (c == '[' || c == '"')
                {
                    i = ReadQuoted(strSql, i, c == '[' ? ']' : '"', out string strText);
                    lstTokens.Add(new SqlToken { Text = strText, Quoted = true, IsName = true });
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$')
                {
                    int nStart = i;
                    while (i < n && (char.IsLetterOrDigit(strSql[i]) || "_@#$".IndexOf(strSql[i]) >= 0))
                    {
                        i++;
                    }
                    lstTokens.Add(new SqlToken { Text = strSql.Substring(nStart, i - nStart), IsName = true });
                }
                else
                {
                    lstTokens.Add(new SqlToken { Text = c.ToString() });
                    i++;
                }
            }
            return lstTokens;
        }

        private static int ReadQuoted(string strSql, int nOpen, char cClose, out string strText)
        {
            StringBuilder sb = new StringBuilder();
            int i = nOpen + 1;
            while (i < strSql.Length)
            {
                if (strSql[i] == cClose)
                {
                    if (i + 1 < strSql.Length && strSql[i + 1] == cClose)
                    {
                        sb.Append(cClose);
                        i += 2;
                        continue;
                    }
                    i++;
                    break;
                }
                sb.Append(strSql[i]);
                i++;
            }
            strText = sb.ToString();
            return i;
        }
    }
}
