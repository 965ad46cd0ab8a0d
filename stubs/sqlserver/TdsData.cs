// Stand-in for SQL Server: it journals the statements it receives and does not execute T-SQL.
// This file reads and writes the TDS data it needs (MS-TDS 2.2.5: TYPE_INFO, values, tokens).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A TYPE_INFO as read from a request: RPC parameters and the bulk load's COLMETADATA.</summary>
    internal class TdsType
    {
        public byte Id;
        public int MaxLength;
    }

    /// <summary>Reads requests; the types are those SqlClient sends here: INTN, DATETIMN and NVARCHAR (also max).</summary>
    internal class TdsReader
    {
        private readonly byte[] m_Data;

        public TdsReader(byte[] data)
        {
            m_Data = data;
        }

        public int Position;

        public bool AtEnd
        {
            get { return Position >= m_Data.Length; }
        }

        public byte ReadByte()
        {
            return m_Data[Position++];
        }

        public ushort ReadUInt16()
        {
            ushort n = BitConverter.ToUInt16(m_Data, Position);
            Position += 2;
            return n;
        }

        public int ReadInt32()
        {
            int n = BitConverter.ToInt32(m_Data, Position);
            Position += 4;
            return n;
        }

        public byte[] ReadBytes(int nCount)
        {
            byte[] data = new byte[nCount];
            Buffer.BlockCopy(m_Data, Position, data, 0, nCount);
            Position += nCount;
            return data;
        }

        public string ReadBVarChar()
        {
            return Encoding.Unicode.GetString(ReadBytes(ReadByte() * 2));
        }

        /// <summary>Skips ALL_HEADERS at the start of a batch or RPC.</summary>
        public void SkipAllHeaders()
        {
            // Skips by the total length held in the first four bytes without reading any header,
            // so transaction descriptors and notification requests are ignored, whereas SQL Server
            // acts on them.
            Position += BitConverter.ToInt32(m_Data, Position);
        }

        public TdsType ReadTypeInfo()
        {
            TdsType type = new TdsType { Id = ReadByte() };
            if (type.Id == 0xE7)
            {
                type.MaxLength = ReadUInt16();
                ReadBytes(5);   // collation
            }
            else
            {
                type.MaxLength = ReadByte();    // INTN, DATETIMN
            }
            return type;
        }

        public object ReadValue(TdsType type)
        {
            if (type.Id == 0xE7 && type.MaxLength == 0xFFFF)
            {
                // nvarchar(max): PLP chunks
                Position += 8;
                if (BitConverter.ToUInt64(m_Data, Position - 8) == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream ms = new MemoryStream();
                for (int nChunk = ReadInt32(); nChunk != 0; nChunk = ReadInt32())
                {
                    ms.Write(ReadBytes(nChunk), 0, nChunk);
                }
                return Encoding.Unicode.GetString(ms.ToArray());
            }
            if (type.Id == 0xE7)
            {
                int nLength = ReadUInt16();
                return nLength == 0xFFFF ? null : Encoding.Unicode.GetString(ReadBytes(nLength));
            }
            byte[] data = ReadBytes(ReadByte());
            switch (data.Length)
            {
                case 0:
                    return null;
                // A 4-byte value comes back as Int32 whatever its type, so a 4-byte DATETIMN,
                // which SQL Server reads as smalldatetime, is not turned into a date here.
                case 4:
                    return BitConverter.ToInt32(data, 0);
                default:
                    if (type.Id == 0x26)
                    {
                        return BitConverter.ToInt64(data, 0);
                    }
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0))
                        .AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) * 10 / 3.0));
            }
        }
    }

    /// <summary>Builds a response: tokens (MS-TDS 2.2.7) and the values of the few result sets the stand-in sends.</summary>
    internal class TdsWriter
    {
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const string CollationName = "SQL_Latin1_General_CP1_CI_AS";

        public const ushort DoneMore = 0x01;
        public const ushort DoneError = 0x02;
        public const ushort DoneCount = 0x10;
        public const ushort DoneAttention = 0x20;

        private readonly MemoryStream m_Stream = new MemoryStream();

        public byte[] ToArray()
        {
            return m_Stream.ToArray();
        }

        public void Byte(int n)
        {
            m_Stream.WriteByte((byte)n);
        }

        public void Bytes(byte[] data)
        {
            m_Stream.Write(data, 0, data.Length);
        }

        public void UInt16(int n)
        {
            Bytes(BitConverter.GetBytes((ushort)n));
        }

        public void Int32(int n)
        {
            Bytes(BitConverter.GetBytes(n));
        }

        public void BVarChar(string str)
        {
            Byte(str.Length);
            Bytes(Encoding.Unicode.GetBytes(str));
        }

        public void Done(byte nToken, ushort nStatus, ushort nCurCmd, long nCount)
        {
            Byte(nToken);
            UInt16(nStatus);
            UInt16(nCurCmd);
            Bytes(BitConverter.GetBytes(nCount));
        }

        public void Error(int nNumber, string strMessage)
        {
            TdsWriter body = new TdsWriter();
            body.Int32(nNumber);
            body.Byte(1);       // state
            body.Byte(16);      // class
            body.UInt16(strMessage.Length);
            body.Bytes(Encoding.Unicode.GetBytes(strMessage));
            body.BVarChar("SqlServerStandIn");
            body.BVarChar("");
            body.Int32(1);      // line
            Token(0xAA, body);
        }

        public void EnvChange(int nType, string strNew, string strOld)
        {
            TdsWriter body = new TdsWriter();
            body.Byte(nType);
            body.BVarChar(strNew);
            body.BVarChar(strOld);
            Token(0xE3, body);
        }

        public void EnvChange(int nType, byte[] newValue)
        {
            TdsWriter body = new TdsWriter();
            body.Byte(nType);
            body.Byte(newValue.Length);
            body.Bytes(newValue);
            body.Byte(0);
            Token(0xE3, body);
        }

        /// <summary>
        /// Acknowledges with fixed values, TDS 7.4 and version 15.0.2000, unlike SQL Server, which
        /// reports its own build and the TDS version agreed with the client.
        /// </summary>
        public void LoginAck()
        {
            TdsWriter body = new TdsWriter();
            body.Byte(1);                               // SQL_TSQL
            body.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });  // TDS 7.4
            body.BVarChar("Microsoft SQL Server");
            body.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });   // 15.0.2000
            Token(0xAD, body);
        }

        private void Token(int nToken, TdsWriter body)
        {
            byte[] data = body.ToArray();
            Byte(nToken);
            UInt16(data.Length);
            Bytes(data);
        }

        /// <summary>COLMETADATA for columns typed as the catalog writes them.</summary>
        public void ColMetaData(IList<ColumnDef> lstColumns)
        {
            Byte(0x81);
            UInt16(lstColumns.Count);
            foreach (ColumnDef column in lstColumns)
            {
                Int32(0);           // user type
                UInt16((column.Nullable ? 0x01 : 0) | 0x04 | (column.Identity ? 0x10 : 0));
                TypeInfo(column.Type, column.Nullable);
                BVarChar(column.Name);
            }
        }

        /// <summary>A ROW of int, nvarchar and binary values (the types of the result sets the stand-in sends).</summary>
        public void Row(IList<ColumnDef> lstColumns, params object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < lstColumns.Count; i++)
            {
                object value = values[i];
                if (lstColumns[i].Type == "int")
                {
                    Int32((int)value);  // NOT NULL
                }
                else
                {
                    byte[] data = value == null ? null : value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                    UInt16(data == null ? 0xFFFF : data.Length);
                    if (data != null)
                    {
                        Bytes(data);
                    }
                }
            }
        }

        /// <summary>
        /// TYPE_INFO for a catalog type: int, bigint and datetime (a NOT NULL column as INT4, INT8, DATETIME, a nullable
        /// one as INTN, DATETIMN, as SQL Server sends them), binary(n) and nvarchar(n|max); other types go out as nvarchar(max).
        /// </summary>
        private void TypeInfo(string strType, bool bNullable)
        {
            int nOpen = strType.IndexOf('(');
            string strBase = nOpen < 0 ? strType : strType.Substring(0, nOpen);
            string strArg = nOpen < 0 ? "1" : strType.Substring(nOpen + 1).TrimEnd(')');
            switch (strBase)
            {
                case "int": Byte(bNullable ? 0x26 : 0x38); break;
                case "bigint": Byte(bNullable ? 0x26 : 0x7F); break;
                case "datetime": Byte(bNullable ? 0x6F : 0x3D); break;
                case "binary": Byte(0xAD); UInt16(int.Parse(strArg)); return;
                default: Byte(0xE7); UInt16(strBase == "nvarchar" && strArg != "max" ? int.Parse(strArg) * 2 : 0xFFFF); Bytes(Collation); return;
            }
            if (bNullable)
            {
                Byte(strBase == "int" ? 4 : 8);
            }
        }

        public static bool IsCharType(string strType)
        {
            return !(strType == "int" || strType == "bigint" || strType == "datetime" || strType.StartsWith("binary("));
        }
    }
}
