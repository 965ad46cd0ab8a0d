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
        public byte Scale;
        public string Name;

        public bool IsPlp
        {
            get { return Id == 0xF1 || (MaxLength == 0xFFFF && (Id == 0xA5 || Id == 0xA7 || Id == 0xAD || Id == 0xAF || Id == 0xE7 || Id == 0xEF)); }
        }
    }

    internal class TdsReader
    {
        private static readonly Encoding s_Ansi = GetAnsi();
        private readonly byte[] m_Data;

        public TdsReader(byte[] data, int nPosition)
        {
            m_Data = data;
            Position = nPosition;
        }

        public int Position;

        public bool AtEnd
        {
            get { return Position >= m_Data.Length; }
        }

        public byte PeekByte()
        {
            return m_Data[Position];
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

        public ulong ReadUInt64()
        {
            ulong n = BitConverter.ToUInt64(m_Data, Position);
            Position += 8;
            return n;
        }

        public byte[] ReadBytes(int nCount)
        {
            if (nCount < 0 || Position + nCount > m_Data.Length)
            {
                throw new InvalidDataException("TDS data ends early");
            }
            byte[] data = new byte[nCount];
            Buffer.BlockCopy(m_Data, Position, data, 0, nCount);
            Position += nCount;
            return data;
        }

        public string ReadUnicode(int nChars)
        {
            return Encoding.Unicode.GetString(ReadBytes(nChars * 2));
        }

        public string ReadBVarChar()
        {
            return ReadUnicode(ReadByte());
        }

        public string ReadUsVarChar()
        {
            return ReadUnicode(ReadUInt16());
        }

        /// <summary>Skips ALL_HEADERS at the start of a batch, RPC or transaction manager request.</summary>
        public void SkipAllHeaders()
        {
            if (m_Data.Length - Position >= 4)
            {
                int nTotal = BitConverter.ToInt32(m_Data, Position);
                if (nTotal >= 4 && Position + nTotal <= m_Data.Length)
                {
                    Position += nTotal;
                }
            }
        }

        public TdsType ReadTypeInfo(bool bColMetaData)
        {
            TdsType type = new TdsType { Id = ReadByte() };
            switch (type.Id)
            {
                case 0x1F: case 0x30: case 0x32: case 0x34: case 0x38: case 0x3A: case 0x3B:
                case 0x3C: case 0x3D: case 0x3E: case 0x7A: case 0x7F:
                    type.MaxLength = FixedLength(type.Id);
                    break;
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                case 0x25: case 0x27: case 0x2D: case 0x2F:
                    type.MaxLength = ReadByte();
                    break;
                case 0x37: case 0x3F: case 0x6A: case 0x6C:
                    type.MaxLength = ReadByte();
                    ReadByte();     // precision
                    type.Scale = ReadByte();
                    break;
                case 0x28:
                    break;
                case 0x29: case 0x2A: case 0x2B:
                    type.Scale = ReadByte();
                    break;
                case 0xA5: case 0xAD:
                    type.MaxLength = ReadUInt16();
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    type.MaxLength = ReadUInt16();
                    ReadBytes(5);   // collation
                    break;
                case 0x22: case 0x23: case 0x63:
                    type.MaxLength = ReadInt32();
                    if (type.Id != 0x22)
                    {
                        ReadBytes(5);
                    }
                    if (bColMetaData)
                    {
                        ReadUsVarChar();    // table name, as SqlBulkCopy writes it
                    }
                    break;
                case 0x62:
                    type.MaxLength = ReadInt32();
                    break;
                case 0xF1:
                    if (ReadByte() != 0)
                    {
                        ReadBVarChar();
                        ReadBVarChar();
                        ReadUsVarChar();
                    }
                    break;
                default:
                    throw new NotSupportedException("TDS type 0x" + type.Id.ToString("X2") + " is not supported by the stand-in");
            }
            return type;
        }

        /// <summary>Reads one value of the type; bInRow: a ROW token (text types carry a text pointer).</summary>
        public object ReadValue(TdsType type, bool bInRow)
        {
            byte[] data;
            if (type.IsPlp)
            {
                ulong nTotal = ReadUInt64();
                if (nTotal == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream ms = new MemoryStream();
                for (int nChunk = ReadInt32(); nChunk != 0; nChunk = ReadInt32())
                {
                    ms.Write(ReadBytes(nChunk), 0, nChunk);
                }
                data = ms.ToArray();
            }
            else
            {
                switch (type.Id)
                {
                    case 0x1F: case 0x30: case 0x32: case 0x34: case 0x38: case 0x3A: case 0x3B:
                    case 0x3C: case 0x3D: case 0x3E: case 0x7A: case 0x7F:
                        data = ReadBytes(type.MaxLength);
                        break;
                    case 0xA5: case 0xA7: case 0xAD: case 0xAF: case 0xE7: case 0xEF:
                        int nLength = ReadUInt16();
                        if (nLength == 0xFFFF)
                        {
                            return null;
                        }
                        data = ReadBytes(nLength);
                        break;
                    case 0x22: case 0x23: case 0x63: case 0x62:
                        if (bInRow && type.Id != 0x62)
                        {
                            int nTextPtr = ReadByte();
                            if (nTextPtr == 0)
                            {
                                return null;
                            }
                            ReadBytes(nTextPtr + 8);
                        }
                        int nLong = ReadInt32();
                        if (nLong == -1 || (nLong == 0 && type.Id == 0x62))
                        {
                            return null;
                        }
                        data = ReadBytes(nLong);
                        break;
                    default:
                        int nByteLength = ReadByte();
                        if (nByteLength == 0 || (nByteLength == 0xFF && (type.Id == 0x25 || type.Id == 0x27 || type.Id == 0x2D || type.Id == 0x2F)))
                        {
                            return null;
                        }
                        data = ReadBytes(nByteLength);
                        break;
                }
            }
            return Decode(type, data);
        }

        private static object Decode(TdsType type, byte[] data)
        {
            switch (type.Id)
            {
                case 0x1F:
                    return null;
                case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                    switch (data.Length)
                    {
                        case 1: return data[0];
                        case 2: return BitConverter.ToInt16(data, 0);
                        case 4: return BitConverter.ToInt32(data, 0);
                        default: return BitConverter.ToInt64(data, 0);
                    }
                case 0x32: case 0x68:
                    return data[0] != 0;
                case 0x3B: case 0x3E: case 0x6D:
                    return data.Length == 4 ? (object)BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                case 0x3C: case 0x7A: case 0x6E:
                    if (data.Length == 4)
                    {
                        return BitConverter.ToInt32(data, 0) / 10000m;
                    }
                    return (((long)BitConverter.ToInt32(data, 0) << 32) | BitConverter.ToUInt32(data, 4)) / 10000m;
                case 0x3A: case 0x3D: case 0x6F:
                    if (data.Length == 4)
                    {
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
                    }
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0))
                        .AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) * 10 / 3.0));
                case 0x24:
                    return new Guid(data);
                case 0x37: case 0x3F: case 0x6A: case 0x6C:
                    return DecodeDecimal(data, type.Scale);
                case 0x28:
                    return new DateTime(0001, 1, 1).AddDays(ReadUnsigned(data, 0, 3));
                case 0x29:
                    return new TimeSpan(TimeTicks(data, data.Length, type.Scale));
                case 0x2A:
                    return new DateTime(0001, 1, 1).AddDays(ReadUnsigned(data, data.Length - 3, 3)).AddTicks(TimeTicks(data, data.Length - 3, type.Scale));
                case 0x2B:
                    int nMinutes = BitConverter.ToInt16(data, data.Length - 2);
                    DateTime utc = new DateTime(0001, 1, 1).AddDays(ReadUnsigned(data, data.Length - 5, 3)).AddTicks(TimeTicks(data, data.Length - 5, type.Scale));
                    return new DateTimeOffset(utc.AddMinutes(nMinutes).Ticks, TimeSpan.FromMinutes(nMinutes));
                case 0xE7: case 0xEF: case 0x63: case 0xF1:
                    return Encoding.Unicode.GetString(data);
                case 0xA7: case 0xAF: case 0x23: case 0x27: case 0x2F:
                    return s_Ansi.GetString(data);
                default:
                    return data;
            }
        }

        private static object DecodeDecimal(byte[] data, byte nScale)
        {
            bool bNegative = data[0] == 0;
            for (int i = 13; i < data.Length; i++)
            {
                if (data[i] != 0)
                {
                    return "0x" + BitConverter.ToString(data).Replace("-", "");
                }
            }
            byte[] magnitude = new byte[12];
            Buffer.BlockCopy(data, 1, magnitude, 0, Math.Min(12, data.Length - 1));
            return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), bNegative, nScale);
        }

        private static long ReadUnsigned(byte[] data, int nOffset, int nCount)
        {
            long n = 0;
            for (int i = nCount - 1; i >= 0; i--)
            {
                n = (n << 8) | data[nOffset + i];
            }
            return n;
        }

        private static long TimeTicks(byte[] data, int nCount, byte nScale)
        {
            long n = ReadUnsigned(data, 0, nCount);
            for (int i = nScale; i < 7; i++)
            {
                n *= 10;
            }
            return n;
        }

        private static int FixedLength(byte nId)
        {
            switch (nId)
            {
                case 0x1F: return 0;
                case 0x30: case 0x32: return 1;
                case 0x34: return 2;
                case 0x38: case 0x3A: case 0x3B: case 0x7A: return 4;
                default: return 8;
            }
        }

        private static Encoding GetAnsi()
        {
            try
            {
                return Encoding.GetEncoding(1252);
            }
            catch
            {
                return Encoding.GetEncoding("iso-8859-1");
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

        public long Length
        {
            get { return m_Stream.Length; }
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

        public void Int64(long n)
        {
            Bytes(BitConverter.GetBytes(n));
        }

        public void Unicode(string str)
        {
            Bytes(Encoding.Unicode.GetBytes(str));
        }

        public void BVarChar(string str)
        {
            Byte(str.Length);
            Unicode(str);
        }

        public void UsVarChar(string str)
        {
            UInt16(str.Length);
            Unicode(str);
        }

        public void Done(byte nToken, ushort nStatus, ushort nCurCmd, long nCount)
        {
            Byte(nToken);
            UInt16(nStatus);
            UInt16(nCurCmd);
            Int64(nCount);
        }

        public void Error(int nNumber, int nClass, string strMessage)
        {
            TdsWriter body = new TdsWriter();
            body.Int32(nNumber);
            body.Byte(1);       // state
            body.Byte(nClass);
            body.UsVarChar(strMessage);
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

        public void EnvChange(int nType, byte[] newValue, byte[] oldValue)
        {
            TdsWriter body = new TdsWriter();
            body.Byte(nType);
            body.Byte(newValue.Length);
            body.Bytes(newValue);
            body.Byte(oldValue.Length);
            body.Bytes(oldValue);
            Token(0xE3, body);
        }

        public void LoginAck()
        {
            TdsWriter body = new TdsWriter();
            body.Byte(1);                               // SQL_TSQL
            body.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });  // TDS 7.4
            body.BVarChar("Microsoft SQL Server");
            body.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });   // 15.0.2000
            Token(0xAD, body);
        }

        public void Token(int nToken, TdsWriter body)
        {
            Byte(nToken);
            UInt16((int)body.Length);
            Bytes(body.ToArray());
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

        /// <summary>A ROW of int, [n]varchar and binary values (the types of the result sets the stand-in sends).</summary>
        public void Row(IList<ColumnDef> lstColumns, params object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < lstColumns.Count; i++)
            {
                object value = values[i];
                string strType = lstColumns[i].Type;
                if (strType == "int")
                {
                    if (lstColumns[i].Nullable)
                    {
                        Byte(value == null ? 0 : 4);
                    }
                    if (value != null)
                    {
                        Int32((int)value);
                    }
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

        /// <summary>TYPE_INFO for a catalog type; types the stand-in does not model go out as nvarchar(max).</summary>
        private void TypeInfo(string strType, bool bNullable)
        {
            int nOpen = strType.IndexOf('(');
            string strBase = nOpen < 0 ? strType : strType.Substring(0, nOpen);
            string[] arrArgs = nOpen < 0 ? new string[0] : strType.Substring(nOpen + 1).TrimEnd(')').Split(',');
            bool bMax = arrArgs.Length > 0 && arrArgs[0] == "max";
            int nArg = arrArgs.Length > 0 && !bMax ? int.Parse(arrArgs[0]) : -1;
            switch (strBase)
            {
                case "int": FixedOrNullable(bNullable, 0x38, 4); break;
                case "bigint": FixedOrNullable(bNullable, 0x7F, 8); break;
                case "smallint": FixedOrNullable(bNullable, 0x34, 2); break;
                case "tinyint": FixedOrNullable(bNullable, 0x30, 1); break;
                case "bit": FixedOrNullable(bNullable, 0x32, 1); break;
                case "datetime": FixedOrNullable(bNullable, 0x3D, 8); break;
                case "smalldatetime": FixedOrNullable(bNullable, 0x3A, 4); break;
                case "float": FixedOrNullable(bNullable, 0x3E, 8); break;
                case "real": FixedOrNullable(bNullable, 0x3B, 4); break;
                case "money": FixedOrNullable(bNullable, 0x3C, 8); break;
                case "smallmoney": FixedOrNullable(bNullable, 0x7A, 4); break;
                case "uniqueidentifier": Byte(0x24); Byte(16); break;
                case "date": Byte(0x28); break;
                case "time": Byte(0x29); Byte(nArg < 0 ? 7 : nArg); break;
                case "datetime2": Byte(0x2A); Byte(nArg < 0 ? 7 : nArg); break;
                case "datetimeoffset": Byte(0x2B); Byte(nArg < 0 ? 7 : nArg); break;
                case "decimal":
                case "numeric":
                    int nPrecision = nArg < 0 ? 18 : nArg;
                    Byte(0x6A);
                    Byte(nPrecision <= 9 ? 5 : nPrecision <= 19 ? 9 : nPrecision <= 28 ? 13 : 17);
                    Byte(nPrecision);
                    Byte(arrArgs.Length > 1 ? int.Parse(arrArgs[1]) : 0);
                    break;
                case "varbinary": Byte(0xA5); UInt16(bMax ? 0xFFFF : Math.Max(nArg, 1)); break;
                case "binary": Byte(0xAD); UInt16(Math.Max(nArg, 1)); break;
                case "varchar": Byte(0xA7); UInt16(bMax ? 0xFFFF : Math.Max(nArg, 1)); Bytes(Collation); break;
                case "char": Byte(0xAF); UInt16(Math.Max(nArg, 1)); Bytes(Collation); break;
                case "nvarchar": Byte(0xE7); UInt16(bMax ? 0xFFFF : Math.Max(nArg, 1) * 2); Bytes(Collation); break;
                case "nchar": Byte(0xEF); UInt16(Math.Max(nArg, 1) * 2); Bytes(Collation); break;
                default: Byte(0xE7); UInt16(0xFFFF); Bytes(Collation); break;
            }
        }

        /// <summary>
        /// SQL Server sends a NOT NULL column of a fixed-length type as that type (INT4, DATETIME, ...), and a
        /// nullable one as the length-prefixed type (INTN, DATETIMN, ...); the client reads the values accordingly.
        /// </summary>
        private void FixedOrNullable(bool bNullable, int nFixedId, int nLength)
        {
            if (!bNullable)
            {
                Byte(nFixedId);
                return;
            }
            switch (nFixedId)
            {
                case 0x32: Byte(0x68); break;
                case 0x3A: case 0x3D: Byte(0x6F); break;
                case 0x3B: case 0x3E: Byte(0x6D); break;
                case 0x3C: case 0x7A: Byte(0x6E); break;
                default: Byte(0x26); break;
            }
            Byte(nLength);
        }

        public static bool IsCharType(string strType)
        {
            int nOpen = strType.IndexOf('(');
            string strBase = nOpen < 0 ? strType : strType.Substring(0, nOpen);
            switch (strBase)
            {
                case "int": case "bigint": case "smallint": case "tinyint": case "bit": case "datetime": case "smalldatetime":
                case "float": case "real": case "money": case "smallmoney": case "uniqueidentifier": case "date": case "time":
                case "datetime2": case "datetimeoffset": case "decimal": case "numeric": case "varbinary": case "binary":
                    return false;
                default:
                    return true;
            }
        }
    }
}
