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
        private const byte PacketReply = 0x04;
        private const byte PacketAttention = 0x06;
        private const byte PacketBulkLoad = 0x07;
        private const byte PacketTransaction = 0x0E;
        private const byte PacketLogin7 = 0x10;
        private const byte PacketPreLogin = 0x12;

        private const byte StatusEom = 0x01;
        private const byte StatusIgnore = 0x02;
        private const byte StatusReset = 0x08;
        private const byte StatusResetSkipTran = 0x10;

        private static readonly string[] s_ProcNames =
        {
            "", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec",
            "sp_cursorunprepare", "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql",
            "sp_prepare", "sp_execute", "sp_prepexec", "sp_prepexecrpc", "sp_unprepare"
        };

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
        private string m_LoginDatabase = "master";
        private string m_CurrentDatabase = "master";
        private TableDef m_BulkTable;
        private long m_nTransaction;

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
            try
            {
                m_Client.Close();
            }
            catch
            {
            }
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte nType;
                    byte nStatus;
                    byte[] message = ReadMessage(out nType, out nStatus);
                    if (message == null)
                    {
                        break;
                    }
                    if ((nStatus & (StatusReset | StatusResetSkipTran)) != 0)
                    {
                        m_CurrentDatabase = m_LoginDatabase;
                        m_BulkTable = null;
                    }
                    if ((nStatus & StatusIgnore) != 0)
                    {
                        continue;
                    }
                    Handle(nType, message);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is SocketException || ex is ObjectDisposedException))
                {
                    Console.Error.WriteLine("SqlServerStandIn: connection " + m_nSpid + ": " + ex);
                }
            }
            finally
            {
                Close();
            }
        }

        private void Handle(byte nType, byte[] message)
        {
            TdsWriter reply = new TdsWriter();
            try
            {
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
                        reply.Done(0xFD, TdsWriter.DoneAttention, 0, 0);
                        break;
                    case PacketTransaction:
                        Transaction(message, reply);
                        break;
                    default:
                        reply.Error(50000, 16, "The stand-in for SQL Server does not handle TDS packet type 0x" + nType.ToString("X2") + ".");
                        reply.Done(0xFD, TdsWriter.DoneError, 0, 0);
                        break;
                }
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is SocketException)
                {
                    throw;
                }
                reply = new TdsWriter();
                reply.Error(50000, 16, "The stand-in for SQL Server could not read the request: " + ex.Message);
                reply.Done(0xFD, TdsWriter.DoneError, 0, 0);
            }
            Send(reply.ToArray());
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
            int nPacketSize = BitConverter.ToInt32(message, 8);
            m_nPacketSize = Math.Max(512, Math.Min(32767, nPacketSize == 0 ? 4096 : nPacketSize));
            int nDbOffset = BitConverter.ToUInt16(message, 68);
            int nDbChars = BitConverter.ToUInt16(message, 70);
            string strDatabase = nDbChars > 0 ? Encoding.Unicode.GetString(message, nDbOffset, nDbChars * 2) : "";
            m_LoginDatabase = string.IsNullOrEmpty(strDatabase) ? "master" : strDatabase;
            m_CurrentDatabase = m_LoginDatabase;

            reply.EnvChange(1, m_LoginDatabase, "master");
            reply.EnvChange(7, TdsWriter.Collation, new byte[0]);
            reply.EnvChange(2, "us_english", "");
            reply.LoginAck();
            reply.EnvChange(4, m_nPacketSize.ToString(), "4096");
            reply.Done(0xFD, 0, 0, 0);
        }

        private void Batch(byte[] message, TdsWriter reply)
        {
            TdsReader reader = new TdsReader(message, 0);
            reader.SkipAllHeaders();
            string strText = Encoding.Unicode.GetString(message, reader.Position, message.Length - reader.Position);
            string strTrimmed = strText.TrimStart();
            string strUnknown;

            if (strTrimmed.StartsWith("insert bulk ", StringComparison.OrdinalIgnoreCase))
            {
                // SqlBulkCopy: the second step; the BulkLoad message follows.
                m_BulkTable = BulkTable(strTrimmed.Substring(12), out strUnknown);
                if (Fail(reply, strText, strUnknown, null))
                {
                    return;
                }
                m_Journal.Batch(m_CurrentDatabase, strText, null);
                reply.Done(0xFD, TdsWriter.DoneCount, 0, 0);
                return;
            }

            int nFmtOnly = strText.IndexOf("SET FMTONLY ON select * from ", StringComparison.OrdinalIgnoreCase);
            if (nFmtOnly >= 0 && strText.IndexOf("sp_tablecollations", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // SqlBulkCopy: "select @@trancount; SET FMTONLY ON select * from T SET FMTONLY OFF exec ..sp_tablecollations_100 N'.[T]'"
                TableDef table = BulkTable(strText.Substring(nFmtOnly + 29), out strUnknown);
                if (Fail(reply, strText, strUnknown, null))
                {
                    return;
                }
                m_Journal.Batch(m_CurrentDatabase, strText, null);
                BulkMetaData(table, reply);
                return;
            }

            strUnknown = m_Catalog.Apply(m_CurrentDatabase, strText);
            if (Fail(reply, strText, strUnknown, null))
            {
                return;
            }
            m_Journal.Batch(m_CurrentDatabase, strText, null);
            reply.Done(0xFD, TdsWriter.DoneCount, 0, 0);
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
                m_Journal.Batch(m_CurrentDatabase, strText, "208 " + strMessage);
                reply.Error(208, 16, strMessage);
                reply.Done(0xFD, TdsWriter.DoneError, 0, 0);
            }
            else
            {
                m_Journal.Rpc(m_CurrentDatabase, strText, lstParameters, "208 " + strMessage);
                reply.Error(208, 16, strMessage);
                reply.Done(0xFE, TdsWriter.DoneError, 0, 0);
            }
            return true;
        }

        private TableDef BulkTable(string strText, out string strUnknown)
        {
            int nEnd;
            string strDbPart;
            string strName = Catalog.ReadName(SqlToken.Split(strText), 0, out nEnd, out strDbPart);
            TableDef table = strName == null ? null : m_Catalog.Find(strDbPart ?? m_CurrentDatabase, strName);
            strUnknown = table == null ? (strName ?? strText.Trim()) : null;
            return table;
        }

        /// <summary>
        /// The three result sets SqlBulkCopy reads: @@trancount; the table's columns (FMTONLY, no rows);
        /// sp_tablecollations_100 (colid, name, tds_collation_100, collation_100), one row per column.
        /// </summary>
        private void BulkMetaData(TableDef table, TdsWriter reply)
        {
            reply.ColMetaData(s_TranCountColumns);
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

        private void Rpc(byte[] message, TdsWriter reply)
        {
            TdsReader reader = new TdsReader(message, 0);
            reader.SkipAllHeaders();
            while (!reader.AtEnd)
            {
                string strProc;
                int nNameLength = reader.ReadUInt16();
                if (nNameLength == 0xFFFF)
                {
                    int nProcId = reader.ReadUInt16();
                    strProc = nProcId < s_ProcNames.Length ? s_ProcNames[nProcId] : "procedure " + nProcId;
                }
                else
                {
                    strProc = reader.ReadUnicode(nNameLength);
                }
                reader.ReadUInt16();    // option flags

                List<KeyValuePair<string, object>> lstParameters = new List<KeyValuePair<string, object>>();
                while (!reader.AtEnd && reader.PeekByte() != 0xFF && reader.PeekByte() != 0x80 && reader.PeekByte() != 0xFE)
                {
                    string strName = reader.ReadBVarChar();
                    reader.ReadByte();  // status flags
                    TdsType type = reader.ReadTypeInfo(false);
                    lstParameters.Add(new KeyValuePair<string, object>(strName, reader.ReadValue(type, false)));
                }
                if (!reader.AtEnd)
                {
                    reader.ReadByte();  // batch separator
                }

                string strText = strProc;
                string strUnknown = null;
                if (strProc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && lstParameters.Count > 0)
                {
                    // @stmt, @params (the declarations), then the parameters.
                    strText = Convert.ToString(lstParameters[0].Value);
                    lstParameters.RemoveRange(0, Math.Min(2, lstParameters.Count));
                    strUnknown = m_Catalog.Apply(m_CurrentDatabase, strText);
                }
                if (Fail(reply, strText, strUnknown, lstParameters))
                {
                    return;
                }
                m_Journal.Rpc(m_CurrentDatabase, strText, lstParameters, null);
                reply.Done(0xFF, TdsWriter.DoneMore | TdsWriter.DoneCount, 0, 0);
                reply.Byte(0x79);   // RETURNSTATUS
                reply.Int32(0);
                reply.Done(0xFE, reader.AtEnd ? (ushort)0 : TdsWriter.DoneMore, 0, 0);
            }
        }

        /// <summary>The BulkLoad message: COLMETADATA, ROW tokens, DONE. Each row goes to the journal.</summary>
        private void BulkLoad(byte[] message, TdsWriter reply)
        {
            TdsReader reader = new TdsReader(message, 0);
            List<TdsType> lstTypes = new List<TdsType>();
            List<string> lstColumns = new List<string>();
            List<object[]> lstRows = new List<object[]>();
            while (!reader.AtEnd)
            {
                byte nToken = reader.ReadByte();
                if (nToken == 0x81)
                {
                    int nCount = reader.ReadUInt16();
                    lstTypes.Clear();
                    lstColumns.Clear();
                    for (int i = 0; i < nCount && nCount != 0xFFFF; i++)
                    {
                        reader.ReadInt32();     // user type
                        reader.ReadUInt16();    // flags
                        TdsType type = reader.ReadTypeInfo(true);
                        type.Name = reader.ReadBVarChar();
                        lstTypes.Add(type);
                        lstColumns.Add(type.Name);
                    }
                }
                else if (nToken == 0xD1 || nToken == 0xD2)
                {
                    byte[] nullBitmap = nToken == 0xD2 ? reader.ReadBytes((lstTypes.Count + 7) / 8) : null;
                    object[] row = new object[lstTypes.Count];
                    for (int i = 0; i < lstTypes.Count; i++)
                    {
                        bool bNull = nullBitmap != null && (nullBitmap[i / 8] & (1 << (i % 8))) != 0;
                        row[i] = bNull ? null : reader.ReadValue(lstTypes[i], true);
                    }
                    lstRows.Add(row);
                }
                else
                {
                    break;      // DONE
                }
            }
            string strTable = m_BulkTable != null ? m_BulkTable.Name : "(no insert bulk)";
            m_Journal.BulkRows(m_CurrentDatabase, strTable, lstColumns, lstRows);
            reply.Done(0xFD, TdsWriter.DoneCount, 0, lstRows.Count);
        }

        /// <summary>Transaction manager requests: begin, commit and rollback are acknowledged; nothing is kept.</summary>
        private void Transaction(byte[] message, TdsWriter reply)
        {
            TdsReader reader = new TdsReader(message, 0);
            reader.SkipAllHeaders();
            int nRequest = reader.ReadUInt16();
            byte[] descriptor = BitConverter.GetBytes(m_nTransaction);
            if (nRequest == 5)
            {
                m_nTransaction = ((long)m_nSpid << 32) + Environment.TickCount;
                reply.EnvChange(8, BitConverter.GetBytes(m_nTransaction), new byte[0]);
            }
            else if (nRequest == 7 || nRequest == 8)
            {
                reply.EnvChange(nRequest == 7 ? 9 : 10, new byte[0], descriptor);
                m_nTransaction = 0;
            }
            reply.Done(0xFD, 0, 0, 0);
        }

        private byte[] ReadMessage(out byte nType, out byte nStatus)
        {
            MemoryStream ms = new MemoryStream();
            byte[] header = new byte[8];
            nType = 0;
            nStatus = 0;
            bool bFirst = true;
            while (true)
            {
                if (!ReadExactly(header, 8))
                {
                    return null;
                }
                int nLength = (header[2] << 8) | header[3];
                if (nLength < 8)
                {
                    throw new IOException("bad TDS packet length");
                }
                byte[] data = new byte[nLength - 8];
                if (!ReadExactly(data, data.Length))
                {
                    return null;
                }
                if (bFirst)
                {
                    nType = header[0];
                    nStatus = header[1];
                    bFirst = false;
                }
                else
                {
                    nStatus |= (byte)(header[1] & StatusIgnore);
                }
                if (header[0] == PacketAttention && nType != PacketAttention)
                {
                    nType = PacketAttention;    // the client gave up on the message it was sending
                    nStatus = StatusEom;
                    return new byte[0];
                }
                ms.Write(data, 0, data.Length);
                if ((header[1] & StatusEom) != 0)
                {
                    return ms.ToArray();
                }
            }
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
                packet[0] = PacketReply;
                packet[1] = bLast ? StatusEom : (byte)0;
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
