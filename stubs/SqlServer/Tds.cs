using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>TDS column types the stand-in sends.</summary>
    enum ColType { Int1, Int2, Int4, Int8, Bit, Float, DateTime, Decimal, Guid, NVarChar, NVarCharMax, VarBinary, VarBinaryMax }

    /// <summary>Reads little-endian TDS values from a request payload.</summary>
    sealed class TdsReader
    {
        readonly byte[] _b;
        public int Pos;

        public TdsReader(byte[] b, int pos = 0)
        {
            _b = b;
            Pos = pos;
        }

        public bool Eof => Pos >= _b.Length;
        public byte Byte() { return _b[Pos++]; }
        public ushort UShort() { ushort v = BitConverter.ToUInt16(_b, Pos); Pos += 2; return v; }
        public int Int() { int v = BitConverter.ToInt32(_b, Pos); Pos += 4; return v; }
        public uint UInt() { uint v = BitConverter.ToUInt32(_b, Pos); Pos += 4; return v; }
        public long Long() { long v = BitConverter.ToInt64(_b, Pos); Pos += 8; return v; }
        public ulong ULong() { ulong v = BitConverter.ToUInt64(_b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(_b, Pos, r, 0, n); Pos += n; return r; }
        public string UString(int chars) { string s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() { return UString(Byte()); }
        public string UsVarChar() { return UString(UShort()); }

        /// <summary>Chunked PLP value; null for PLP NULL.</summary>
        public byte[] Plp()
        {
            ulong total = ULong();
            if (total == 0xFFFFFFFFFFFFFFFF) return null;
            var ms = new MemoryStream();
            while (true)
            {
                uint len = UInt();
                if (len == 0) break;
                ms.Write(_b, Pos, (int)len);
                Pos += (int)len;
            }
            return ms.ToArray();
        }
    }

    /// <summary>Builds a TDS response (tokens) in memory; Send splits it into packets.</summary>
    sealed class TdsWriter
    {
        readonly MemoryStream _ms = new MemoryStream();
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public void Byte(byte v) { _ms.WriteByte(v); }
        public void UShort(int v) { _ms.WriteByte((byte)v); _ms.WriteByte((byte)(v >> 8)); }
        public void Int(int v) { _ms.Write(BitConverter.GetBytes(v), 0, 4); }
        public void UInt(uint v) { _ms.Write(BitConverter.GetBytes(v), 0, 4); }
        public void Long(long v) { _ms.Write(BitConverter.GetBytes(v), 0, 8); }
        public void ULong(ulong v) { _ms.Write(BitConverter.GetBytes(v), 0, 8); }
        public void Bytes(byte[] b) { _ms.Write(b, 0, b.Length); }
        public void BVarChar(string s) { s = s ?? ""; Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s = s ?? ""; UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public int Length => (int)_ms.Length;

        public byte[] ToArray() { return _ms.ToArray(); }
        public void Clear() { _ms.SetLength(0); }

        public void Done(byte token, int status, int curCmd, long count)
        {
            Byte(token);
            UShort(status);
            UShort(curCmd);
            Long(count);
        }

        public void Error(SqlError e, string procName, int line)
        {
            var body = new TdsWriter();
            body.Int(e.Number);
            // State is fixed at 1 and the server name below is a fixed string, where SQL Server
            // sends each error's own state and its server name.
            body.Byte(1);
            body.Byte(e.Class);
            body.UsVarChar(e.Message);
            body.BVarChar("SQLSTANDIN");
            body.BVarChar(procName ?? "");
            body.Int(line);
            byte[] b = body.ToArray();
            Byte(0xAA);
            UShort(b.Length);
            Bytes(b);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var body = new TdsWriter();
            body.Byte(type);
            body.BVarChar(newValue);
            body.BVarChar(oldValue);
            byte[] b = body.ToArray();
            Byte(0xE3);
            UShort(b.Length);
            Bytes(b);
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            var body = new TdsWriter();
            body.Byte(type);
            body.Byte((byte)newValue.Length);
            body.Bytes(newValue);
            body.Byte((byte)oldValue.Length);
            body.Bytes(oldValue);
            byte[] b = body.ToArray();
            Byte(0xE3);
            UShort(b.Length);
            Bytes(b);
        }

        /// <summary>TYPE_INFO of a column or return value.</summary>
        public void TypeInfo(ColType t, int scale)
        {
            switch (t)
            {
                case ColType.Int1: Byte(0x26); Byte(1); break;
                case ColType.Int2: Byte(0x26); Byte(2); break;
                case ColType.Int4: Byte(0x26); Byte(4); break;
                case ColType.Int8: Byte(0x26); Byte(8); break;
                case ColType.Bit: Byte(0x68); Byte(1); break;
                case ColType.Float: Byte(0x6D); Byte(8); break;
                case ColType.DateTime: Byte(0x6F); Byte(8); break;
                // Precision is sent as 38 for every decimal column, whatever its declared
                // precision, where SQL Server sends the declared precision.
                case ColType.Decimal: Byte(0x6A); Byte(17); Byte(38); Byte((byte)scale); break;
                case ColType.Guid: Byte(0x24); Byte(16); break;
                // Max length is fixed at 8000 bytes for non-MAX nvarchar and varbinary columns,
                // where SQL Server sends each column's declared length.
                case ColType.NVarChar: Byte(0xE7); UShort(8000); Bytes(Collation); break;
                case ColType.NVarCharMax: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                case ColType.VarBinary: Byte(0xA5); UShort(8000); break;
                case ColType.VarBinaryMax: Byte(0xA5); UShort(0xFFFF); break;
            }
        }

        /// <summary>One value in the wire form of its column type (value already converted).</summary>
        public void Value(ColType t, int scale, object v)
        {
            switch (t)
            {
                case ColType.Int1:
                case ColType.Int2:
                case ColType.Int4:
                case ColType.Int8:
                    {
                        int len = t == ColType.Int1 ? 1 : t == ColType.Int2 ? 2 : t == ColType.Int4 ? 4 : 8;
                        if (v == null) { Byte(0); break; }
                        long l = (long)v;
                        Byte((byte)len);
                        byte[] b = BitConverter.GetBytes(l);
                        _ms.Write(b, 0, len);
                        break;
                    }
                case ColType.Bit:
                    if (v == null) { Byte(0); break; }
                    Byte(1);
                    Byte((byte)((long)v != 0 ? 1 : 0));
                    break;
                case ColType.Float:
                    if (v == null) { Byte(0); break; }
                    Byte(8);
                    Bytes(BitConverter.GetBytes((double)v));
                    break;
                case ColType.DateTime:
                    {
                        if (v == null) { Byte(0); break; }
                        DateTime d = (DateTime)v;
                        int days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                        long ticks = (long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
                        if (ticks >= 25920000) { days++; ticks = 0; }
                        Byte(8);
                        Int(days);
                        UInt((uint)ticks);
                        break;
                    }
                case ColType.Decimal:
                    {
                        if (v == null) { Byte(0); break; }
                        decimal m = Math.Round((decimal)v, scale);
                        bool positive = m >= 0;
                        if (!positive) m = -m;
                        for (int i = 0; i < scale; i++) m *= 10;
                        m = decimal.Truncate(m);
                        int[] bits = decimal.GetBits(m);
                        Byte(17);
                        Byte((byte)(positive ? 1 : 0));
                        Int(bits[0]);
                        Int(bits[1]);
                        Int(bits[2]);
                        Int(0);
                        break;
                    }
                case ColType.Guid:
                    if (v == null) { Byte(0); break; }
                    Byte(16);
                    Bytes(((Guid)v).ToByteArray());
                    break;
                case ColType.NVarChar:
                    if (v == null) { UShort(0xFFFF); break; }
                    {
                        byte[] b = Encoding.Unicode.GetBytes((string)v);
                        UShort(b.Length);
                        Bytes(b);
                    }
                    break;
                case ColType.VarBinary:
                    if (v == null) { UShort(0xFFFF); break; }
                    UShort(((byte[])v).Length);
                    Bytes((byte[])v);
                    break;
                case ColType.NVarCharMax:
                case ColType.VarBinaryMax:
                    {
                        if (v == null) { ULong(0xFFFFFFFFFFFFFFFF); break; }
                        byte[] b = t == ColType.NVarCharMax ? Encoding.Unicode.GetBytes((string)v) : (byte[])v;
                        ULong((ulong)b.Length);
                        if (b.Length > 0)
                        {
                            UInt((uint)b.Length);
                            Bytes(b);
                        }
                        UInt(0);
                        break;
                    }
            }
        }
    }

    /// <summary>TDS packet framing on a stream.</summary>
    static class TdsPackets
    {
        /// <summary>Reads one whole message; returns null at end of stream.</summary>
        public static byte[] ReadMessage(Stream s, out byte type, out byte status)
        {
            var payload = new MemoryStream();
            type = 0;
            status = 0;
            byte firstStatus = 0;
            bool first = true;
            var header = new byte[8];
            while (true)
            {
                if (!ReadExact(s, header, 8)) return null;
                int len = (header[2] << 8) | header[3];
                if (first) { type = header[0]; firstStatus = header[1]; first = false; }
                var body = new byte[len - 8];
                if (!ReadExact(s, body, body.Length)) return null;
                payload.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            status = firstStatus;
            return payload.ToArray();
        }

        static bool ReadExact(Stream s, byte[] buf, int n)
        {
            int off = 0;
            while (off < n)
            {
                int r = s.Read(buf, off, n - off);
                if (r <= 0) return false;
                off += r;
            }
            return true;
        }

        public static void Send(Stream s, byte type, byte[] data, int packetSize)
        {
            int max = packetSize - 8;
            int off = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + n >= data.Length;
                var pkt = new byte[n + 8];
                pkt[0] = type;
                pkt[1] = (byte)(last ? 0x01 : 0x00);
                pkt[2] = (byte)((n + 8) >> 8);
                pkt[3] = (byte)(n + 8);
                pkt[4] = 0;
                // The SPID bytes carry a fixed value for every connection here, where SQL Server
                // sends each session's own id.
                pkt[5] = 0x33;
                pkt[6] = id++;
                pkt[7] = 0;
                Array.Copy(data, off, pkt, 8, n);
                s.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < data.Length);
            s.Flush();
        }
    }

    /// <summary>Values as the stand-in keeps them: long, double, string (dates as text), byte[] or null.</summary>
    static class Values
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static string FormatDate(DateTime d)
        {
            return d.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFF",
            "yyyy-MM-dd HH:mm:ss.FFFFFFFK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
        };

        public static bool TryParseDate(string s, out DateTime d)
        {
            s = s.Trim();
            if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return true;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        public static bool LooksLikeDate(string s)
        {
            if (s.Length < 10 || s.Length > 30) return false;
            if (!(char.IsDigit(s[0]) && char.IsDigit(s[1]) && char.IsDigit(s[2]) && char.IsDigit(s[3]) && s[4] == '-' && s[7] == '-')) return false;
            DateTime d;
            return TryParseDate(s, out d);
        }

        public static DateTime? ToDate(object v)
        {
            if (v == null) return null;
            if (v is string s)
            {
                DateTime d;
                if (TryParseDate(s, out d)) return d;
                throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
            }
            if (v is long l) return new DateTime(1900, 1, 1).AddDays(l);
            if (v is double dd) return new DateTime(1900, 1, 1).AddDays(dd);
            throw new SqlError(241, "Conversion failed when converting date and/or time.");
        }

        public static long? ToLong(object v)
        {
            if (v == null) return null;
            if (v is long l) return l;
            if (v is double d) return (long)Math.Truncate(d);
            if (v is string s)
            {
                s = s.Trim();
                long r;
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return r;
                double dr;
                // A fractional numeric string is truncated, and "true" or "false" gives 1 or 0,
                // where SQL Server fails such string-to-int conversions with error 245.
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out dr)) return (long)Math.Truncate(dr);
                if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return 1;
                if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return 0;
                throw new SqlError(245, "Conversion failed when converting the varchar value '" + s + "' to data type int.");
            }
            throw new SqlError(245, "Conversion failed when converting a binary value to data type int.");
        }

        public static double? ToDouble(object v)
        {
            if (v == null) return null;
            if (v is long l) return l;
            if (v is double d) return d;
            if (v is string s)
            {
                double r;
                if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out r)) return r;
                throw new SqlError(8114, "Error converting data type nvarchar to float.");
            }
            throw new SqlError(8114, "Error converting data type varbinary to float.");
        }

        public static string ToText(object v)
        {
            if (v == null) return null;
            if (v is string s) return s;
            if (v is long l) return l.ToString(CultureInfo.InvariantCulture);
            if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (v is byte[] b) return Encoding.Unicode.GetString(b);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Base name of a SQL Server type ("nvarchar(50)" gives "NVARCHAR").</summary>
        public static string BaseType(string type)
        {
            if (type == null) return "";
            int i = type.IndexOf('(');
            return (i < 0 ? type : type.Substring(0, i)).Trim().ToUpperInvariant();
        }

        public static bool IsCharType(string type)
        {
            string b = BaseType(type);
            return b.Contains("CHAR") || b == "TEXT" || b == "NTEXT" || b == "XML" || b == "SYSNAME" || b == "UNIQUEIDENTIFIER";
        }

        /// <summary>Converts a value to the stored form of a declared SQL Server type.</summary>
        public static object ConvertTo(string type, object v)
        {
            if (v == null || type == null) return v;
            switch (BaseType(type))
            {
                case "INT":
                case "INTEGER":
                case "BIGINT":
                case "SMALLINT":
                case "TINYINT":
                    // No range check is made, so a value past the TINYINT, SMALLINT or INT range
                    // is kept, where SQL Server raises an arithmetic overflow.
                    return ToLong(v);
                case "BIT":
                    {
                        long? l = ToLong(v);
                        return l.Value != 0 ? 1L : 0L;
                    }
                case "FLOAT":
                case "REAL":
                case "DECIMAL":
                case "NUMERIC":
                case "MONEY":
                case "SMALLMONEY":
                    // Exact numeric and money types are kept as double, so they can lose digits
                    // that SQL Server's fixed-point storage keeps.
                    return ToDouble(v);
                case "DATETIME":
                case "SMALLDATETIME":
                case "DATETIME2":
                    // Dates are kept as text to the millisecond, so DATETIME2 drops finer digits
                    // that SQL Server keeps.
                    return FormatDate(ToDate(v).Value);
                case "DATE":
                    return FormatDate(ToDate(v).Value.Date);
                case "VARBINARY":
                case "BINARY":
                case "IMAGE":
                    if (v is string s) return Encoding.Unicode.GetBytes(s);
                    return v;
                case "SQL_VARIANT":
                    return v;
                default:
                    if (IsCharType(type)) return ToText(v);
                    return v;
            }
        }
    }
}
