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
        private readonly string m_DataFolder;
        private readonly object m_Lock = new object();
        private readonly Dictionary<string, Dictionary<string, TableDef>> m_Databases =
            new Dictionary<string, Dictionary<string, TableDef>>(StringComparer.OrdinalIgnoreCase);

        public Catalog(string strDataFolder)
        {
            m_DataFolder = strDataFolder;
        }

        private string PathFor(string strDatabase)
        {
            return Path.Combine(m_DataFolder, strDatabase + ".catalog.txt");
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
                if (token.IsWord("CREATE") && lstTokens[i + 1].IsWord("TABLE"))
                {
                    i += 2;
                    lstCreated.Add(ParseCreateTable(lstTokens, ref i));
                }
                else if ((token.IsWord("FROM") || token.IsWord("INTO") || token.IsWord("UPDATE") || token.IsWord("DELETE"))
                    && i + 1 < lstTokens.Count && lstTokens[i + 1].IsName && !lstTokens[i + 1].IsWord("FROM"))
                {
                    // Only the name right after FROM, INTO, UPDATE or DELETE is checked, so a
                    // table reached through JOIN, MERGE or EXEC is never reported missing, where
                    // SQL Server would report it.
                    int nName = i + 1;
                    string strTable = ReadName(lstTokens, ref nName);
                    if (strTable != null && !lstCreated.Any(t => t.Name.Equals(strTable, StringComparison.OrdinalIgnoreCase))
                        && Find(strDatabase, strTable) == null)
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
        /// The table named from lstTokens[i] on: the last part of a [schema.]name, brackets stripped; null for the
        /// system views the project reads (sys.*, sysobjects). i ends on the name's last token.
        /// </summary>
        public static string ReadName(List<SqlToken> lstTokens, ref int i)
        {
            string strSchema = "";
            while (i + 2 < lstTokens.Count && lstTokens[i + 1].Text == "." && lstTokens[i + 2].IsName)
            {
                strSchema = lstTokens[i].Text;
                i += 2;
            }
            // Only the last part of the name is kept, so dbo.T and T in any other schema match the
            // same catalog entry, while SQL Server keeps them apart.
            string strName = lstTokens[i].Text;
            if (strSchema.Equals("sys", StringComparison.OrdinalIgnoreCase) || strName.Equals("sysobjects", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return strName;
        }

        /// <summary>CREATE TABLE name ( column, ..., CONSTRAINT ... ); i ends on the closing parenthesis.</summary>
        private static TableDef ParseCreateTable(List<SqlToken> lstTokens, ref int i)
        {
            TableDef table = new TableDef { Name = ReadName(lstTokens, ref i) };
            List<SqlToken> lstItem = new List<SqlToken>();
            int nDepth = 0;
            for (i += 2; i < lstTokens.Count; i++)
            {
                string strText = lstTokens[i].Quoted ? null : lstTokens[i].Text;
                if (nDepth == 0 && (strText == "," || strText == ")"))
                {
                    // CONSTRAINT items are dropped, and ParseColumn keeps only the type, IDENTITY
                    // and NOT NULL. Keys, defaults and checks are therefore never stored or
                    // enforced here, unlike SQL Server.
                    if (lstItem.Count > 1 && !lstItem[0].IsWord("CONSTRAINT"))
                    {
                        table.Columns.Add(ParseColumn(lstItem));
                    }
                    lstItem.Clear();
                    if (strText == ")")
                    {
                        break;
                    }
                    continue;
                }
                nDepth += strText == "(" ? 1 : strText == ")" ? -1 : 0;
                lstItem.Add(lstTokens[i]);
            }
            return table;
        }

        /// <summary>name type[(n|max)] [IDENTITY(1,1)] [NOT] NULL</summary>
        private static ColumnDef ParseColumn(List<SqlToken> lstItem)
        {
            ColumnDef column = new ColumnDef { Name = lstItem[0].Text, Type = lstItem[1].Text.ToLowerInvariant() };
            if (lstItem.Count > 3 && lstItem[2].Text == "(")
            {
                column.Type += "(" + lstItem[3].Text.ToLowerInvariant() + ")";
            }
            for (int i = 2; i < lstItem.Count; i++)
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
                    // A CREATE TABLE for a table the catalog already has is accepted, and the
                    // stored definition stays as it was. SQL Server rejects creating a table that
                    // exists.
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
    /// A word, a [quoted] name, a string literal (as ') or one punctuation character of T-SQL text;
    /// white space is dropped.
    /// </summary>
    internal class SqlToken
    {
        public string Text;
        public bool Quoted;
        public bool IsName;

        public bool IsWord(string strWord)
        {
            return IsName && !Quoted && Text.Equals(strWord, StringComparison.OrdinalIgnoreCase);
        }

        public static List<SqlToken> Split(string strSql)
        {
            List<SqlToken> lstTokens = new List<SqlToken>();
            int i = 0;
            while (i < strSql.Length)
            {
                char c = strSql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '[' || c == '\'')
                {
                    // a doubled quote in a string ends it and starts the next: the same tokens for this walk
                    int nClose = strSql.IndexOf(c == '[' ? ']' : '\'', i + 1);
                    nClose = nClose < 0 ? strSql.Length : nClose;
                    string strText = c == '[' ? strSql.Substring(i + 1, nClose - i - 1) : "'";
                    lstTokens.Add(new SqlToken { Text = strText, Quoted = c == '[', IsName = c == '[' });
                    i = nClose + 1;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
                {
                    int nStart = i;
                    while (i < strSql.Length && (char.IsLetterOrDigit(strSql[i]) || strSql[i] == '_' || strSql[i] == '@' || strSql[i] == '#'))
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
    }
}
