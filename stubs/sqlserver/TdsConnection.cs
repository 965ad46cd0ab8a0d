// Stand-in for SQL Server: it journals the statements it receives and does not execute T-SQL.
// This file serves one client connection: the part of TDS 7.4 that System.Data.SqlClient uses here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    internal class TdsConnection
    {
        private const byte PacketBatch = 0x01;
        private const byte PacketRpc = 0x03;
        private const byte PacketAttention = 0x06;
        private const byte PacketBulkLoad = 0x07;
        private const byte PacketLogin7 = 0x10;
        private const byte PacketPreLogin = 0x12;

        private static readonly List<ColumnDef> s_TranCountColumns = new List<ColumnDef>
        {
            new ColumnDef { Name = "", Type = "int", Nullable = false }
        };

        private static readonly List<ColumnDef> s_CollationColumns = new List<ColumnDef>
        {
            new ColumnDef { Name = "colid", Type = "int", Nullable = false },
            new ColumnDef { Name = "name", Type = "nvarchar(128)", Nullable = false },
            new ColumnDef { Name = "tds_collation_100", Type = "binary(5)" },
            new ColumnDef { Name = "collation_100", Type = "nvarchar(128)" }
        };

        private readonly TcpClient m_Client;
        private readonly NetworkStream m_Stream;
        private readonly Catalog m_Catalog;
        private readonly Journal m_Journal;
        private readonly int m_nSpid;
        private int m_nPacketSize = 4096;
        private byte m_nPacketId;
        private string m_Database;
        private TableDef m_BulkTable;

        public TdsConnection(TcpClient client, Catalog catalog, Journal journal, int nSpid)
        {
            m_Client = client;
            m_Stream = client.GetStream();
            m_Catalog = catalog;
            m_Journal = journal;
            m_nSpid = nSpid;
        }

        public void Close()
        {
            m_Client.Close();
        }

        public void Run()
        {
            try
            {
                byte nType;
                byte[] message;
                while ((message = ReadMessage(out nType)) != null)
                {
                    Send(Handle(nType, message));
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is ObjectDisposedException))
                {
                    Console.Error.WriteLine("SqlServerStandIn: connection " + m_nSpid + ": " + ex);
                }
            }
            finally
            {
                Close();
            }
        }

        private byte[] Handle(byte nType, byte[] message)
        {
            TdsWriter reply = new TdsWriter();
            switch (nType)
            {
                case PacketPreLogin:
                    PreLogin(reply);
                    break;
                case PacketLogin7:
                    Login(message, reply);
                    break;
                case PacketBatch:
                    Batch(message, reply);
                    break;
                case PacketRpc:
                    Rpc(message, reply);
                    break;
                case PacketBulkLoad:
                    BulkLoad(message, reply);
                    break;
                case PacketAttention:
                    reply.Done(0xFD, TdsWriter.DoneAttention, 0, 0);   // SqlBulkCopy sends one after its rows
                    break;
            }
            return reply.ToArray();
        }

        private void PreLogin(TdsWriter reply)
        {
            // Options: VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, THREADID, MARS; then the terminator and the data.
            byte[][] options =
            {
                new byte[] { 15, 0, 0x07, 0xD0, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                BitConverter.GetBytes(m_nSpid),
                new byte[] { 0x00 }
            };
            int nOffset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte(i);
                reply.Byte(nOffset >> 8);
                reply.Byte(nOffset & 0xFF);
                reply.Byte(0);
                reply.Byte(options[i].Length);
                nOffset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in options)
            {
                reply.Bytes(option);
            }
        }

        private void Login(byte[] message, TdsWriter reply)
        {
            // The login is accepted without reading its user or password, unlike SQL Server, which
            // checks them. The packet size is taken as the client asks.
            m_nPacketSize = BitConverter.ToInt32(message, 8);
            int nDbOffset = BitConverter.ToUInt16(message, 68);
            int nDbChars = BitConverter.ToUInt16(message, 70);
            // The database named at login is used without checking that it exists. Any name
            // therefore starts an empty catalog and a new journal, where SQL Server refuses a
            // database it does not have.
            m_Database = nDbChars > 0 ? Encoding.Unicode.GetString(message, nDbOffset, nDbChars * 2) : "master";

            reply.EnvChange(1, m_Database, "master");
            reply.EnvChange(7, TdsWriter.Collation);
            reply.EnvChange(2, "us_english", "");
            reply.LoginAck();
            reply.EnvChange(4, m_nPacketSize.ToString(), "4096");
            reply.Done(0xFD, 0, 0, 0);
        }

        private void Batch(byte[] message, TdsWriter reply)
        {
            TdsReader reader = new TdsReader(message);
            reader.SkipAllHeaders();
            string strText = Encoding.Unicode.GetString(message, reader.Position, message.Length - reader.Position);
            string strUnknown;

            if (strText.StartsWith("insert bulk ", StringComparison.Ordinal))
            {
                // SqlBulkCopy: the second step; the BulkLoad message follows.
                m_BulkTable = BulkTable(strText.Substring(12), out strUnknown);
                if (!Fail(reply, strText, strUnknown, null))
                {
                    m_Journal.Batch(m_Database, strText, null);
                    reply.Done(0xFD, TdsWriter.DoneCount, 0, 0);
                }
                return;
            }

            int nFmtOnly = strText.IndexOf("SET FMTONLY ON select * from ", StringComparison.Ordinal);
            if (nFmtOnly >= 0)
            {
                // SqlBulkCopy: "select @@trancount; SET FMTONLY ON select * from T SET FMTONLY OFF exec ..sp_tablecollations_100 N'.[T]'"
                TableDef table = BulkTable(strText.Substring(nFmtOnly + 29), out strUnknown);
                if (!Fail(reply, strText, strUnknown, null))
                {
                    m_Journal.Batch(m_Database, strText, null);
                    BulkMetaData(table, reply);
                }
                return;
            }

            // No statement is executed. A batch whose tables are all known gets only a DONE with a
            // row count of 0 and no result sets, where SQL Server would return its results.
            if (!Fail(reply, strText, m_Catalog.Apply(m_Database, strText), null))
            {
                m_Journal.Batch(m_Database, strText, null);
                reply.Done(0xFD, TdsWriter.DoneCount, 0, 0);
            }
        }

        /// <summary>Error 208 for an unknown table: journaled as failed and answered with ERROR and DONE.</summary>
        private bool Fail(TdsWriter reply, string strText, string strUnknown, List<KeyValuePair<string, object>> lstParameters)
        {
            if (strUnknown == null)
            {
                return false;
            }
            string strMessage = "Invalid object name '" + strUnknown + "'.";
            if (lstParameters == null)
            {
                m_Journal.Batch(m_Database, strText, "208 " + strMessage);
            }
            else
            {
                m_Journal.Rpc(m_Database, strText, lstParameters, "208 " + strMessage);
            }
            reply.Error(208, strMessage);
            reply.Done(lstParameters == null ? (byte)0xFD : (byte)0xFE, TdsWriter.DoneError, 0, 0);
            return true;
        }

        private TableDef BulkTable(string strText, out string strUnknown)
        {
            int nName = 0;
            string strName = Catalog.ReadName(SqlToken.Split(strText), ref nName);
            TableDef table = m_Catalog.Find(m_Database, strName);
            strUnknown = table == null ? strName : null;
            return table;
        }

        /// <summary>
        /// The three result sets SqlBulkCopy reads: @@trancount; the table's columns (FMTONLY, no rows);
        /// sp_tablecollations_100 (colid, name, tds_collation_100, collation_100), one row per column.
        /// </summary>
        private void BulkMetaData(TableDef table, TdsWriter reply)
        {
            reply.ColMetaData(s_TranCountColumns);
            // @@trancount is always reported as 0, since nothing here tracks transactions; BEGIN
            // TRANSACTION is only journaled.
            reply.Row(s_TranCountColumns, 0);
            reply.Done(0xFD, TdsWriter.DoneMore | TdsWriter.DoneCount, 0xC1, 1);

            reply.ColMetaData(table.Columns);
            reply.Done(0xFD, TdsWriter.DoneMore | TdsWriter.DoneCount, 0xC1, 0);

            reply.ColMetaData(s_CollationColumns);
            for (int i = 0; i < table.Columns.Count; i++)
            {
                ColumnDef column = table.Columns[i];
                bool bChar = TdsWriter.IsCharType(column.Type);
                reply.Row(s_CollationColumns, i + 1, column.Name, bChar ? TdsWriter.Collation : null, bChar ? TdsWriter.CollationName : null);
            }
            reply.Done(0xFD, TdsWriter.DoneCount, 0xC1, table.Columns.Count);
        }

        /// <summary>One sp_executesql call (procedure id 10): @stmt, @params (the declarations), then the parameters.</summary>
        private void Rpc(byte[] message, TdsWriter reply)
        {
            TdsReader reader = new TdsReader(message);
            reader.SkipAllHeaders();
            reader.Position += 6;   // 0xFFFF, the procedure id, the option flags
            List<KeyValuePair<string, object>> lstParameters = new List<KeyValuePair<string, object>>();
            while (!reader.AtEnd)
            {
                string strName = reader.ReadBVarChar();
                reader.ReadByte();  // status flags
                TdsType type = reader.ReadTypeInfo();
                lstParameters.Add(new KeyValuePair<string, object>(strName, reader.ReadValue(type)));
            }
            // Every RPC is treated as sp_executesql: the procedure id is skipped, not checked, and
            // the first parameter is taken as the statement text.
            string strText = (string)lstParameters[0].Value;
            lstParameters.RemoveRange(0, 2);
            if (Fail(reply, strText, m_Catalog.Apply(m_Database, strText), lstParameters))
            {
                return;
            }
            m_Journal.Rpc(m_Database, strText, lstParameters, null);
            reply.Done(0xFF, TdsWriter.DoneMore | TdsWriter.DoneCount, 0, 0);
            reply.Byte(0x79);   // RETURNSTATUS
            reply.Int32(0);
            reply.Done(0xFE, 0, 0, 0);
        }

        /// <summary>The BulkLoad message: COLMETADATA, ROW tokens, DONE. Each row goes to the journal.</summary>
        private void BulkLoad(byte[] message, TdsWriter reply)
        {
            TdsReader reader = new TdsReader(message);
            List<TdsType> lstTypes = new List<TdsType>();
            List<string> lstColumns = new List<string>();
            List<object[]> lstRows = new List<object[]>();
            for (byte nToken = reader.ReadByte(); nToken == 0x81 || nToken == 0xD1; nToken = reader.ReadByte())
            {
                if (nToken == 0x81)
                {
                    int nCount = reader.ReadUInt16();
                    for (int i = 0; i < nCount; i++)
                    {
                        reader.Position += 6;   // user type, flags
                        lstTypes.Add(reader.ReadTypeInfo());
                        lstColumns.Add(reader.ReadBVarChar());
                    }
                }
                else
                {
                    object[] row = new object[lstTypes.Count];
                    for (int i = 0; i < lstTypes.Count; i++)
                    {
                        row[i] = reader.ReadValue(lstTypes[i]);
                    }
                    lstRows.Add(row);
                }
            }
            // The rows are journaled without checking their column count, types or nullability
            // against the catalog's definition, which SQL Server enforces.
            m_Journal.BulkRows(m_Database, m_BulkTable.Name, lstColumns, lstRows);
            reply.Done(0xFD, TdsWriter.DoneCount, 0, lstRows.Count);
        }

        private byte[] ReadMessage(out byte nType)
        {
            MemoryStream ms = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadExactly(header, 8))
                {
                    nType = 0;
                    return null;
                }
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(data, data.Length))
                {
                    nType = 0;
                    return null;
                }
                ms.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);    // EOM
            nType = header[0];
            return ms.ToArray();
        }

        private bool ReadExactly(byte[] buffer, int nCount)
        {
            int nRead = 0;
            while (nRead < nCount)
            {
                int n = m_Stream.Read(buffer, nRead, nCount - nRead);
                if (n <= 0)
                {
                    return false;
                }
                nRead += n;
            }
            return true;
        }

        private void Send(byte[] payload)
        {
            int nMax = m_nPacketSize - 8;
            int nOffset = 0;
            do
            {
                int nChunk = Math.Min(nMax, payload.Length - nOffset);
                bool bLast = nOffset + nChunk >= payload.Length;
                byte[] packet = new byte[nChunk + 8];
                packet[0] = 0x04;   // reply
                packet[1] = bLast ? (byte)0x01 : (byte)0;
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)(packet.Length & 0xFF);
                packet[4] = (byte)(m_nSpid >> 8);
                packet[5] = (byte)(m_nSpid & 0xFF);
                packet[6] = ++m_nPacketId;
                Buffer.BlockCopy(payload, nOffset, packet, 8, nChunk);
                m_Stream.Write(packet, 0, packet.Length);
                nOffset += nChunk;
            }
            while (nOffset < payload.Length);
        }
    }
}
