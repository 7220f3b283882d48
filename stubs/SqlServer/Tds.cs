// Part of the SQL Server stand-in: the TDS wire format (packets, tokens, typed values).
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A column's TDS type, chosen from its declared SQL type.</summary>
public enum ColumnKind { Int, BigInt, Bit, Decimal, DateTime, Float, NVarChar }

public record Column(string Name, ColumnKind Kind, byte Precision = 18, byte Scale = 0);

/// <summary>Reads whole client messages and sends replies in packets.</summary>
public class TdsStream
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly NetworkStream stream;
    public int PacketSize = 4096;
    public short Spid;

    public TdsStream(NetworkStream stream) { this.stream = stream; }

    /// <summary>Reads packets until end of message; null when the client has gone.</summary>
    public (byte type, byte[] data)? ReadMessage()
    {
        var data = new MemoryStream();
        byte type = 0;
        while (true)
        {
            byte[] header = ReadExactly(8);
            if (header == null) return null;
            type = header[0];
            int length = (header[2] << 8) | header[3];
            byte[] body = ReadExactly(length - 8);
            if (body == null) return null;
            data.Write(body);
            // Only the end-of-message status bit is read; other status bits, such as the one
            // asking for a connection reset, are ignored here, unlike SQL Server.
            if ((header[1] & 1) != 0) return (type, data.ToArray());
        }
    }

    private byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }

    public void Send(byte type, byte[] data)
    {
        int max = PacketSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - offset);
            byte[] packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + n >= data.Length ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[4] = (byte)(Spid >> 8);
            packet[5] = (byte)Spid;
            packet[6] = id++;
            Array.Copy(data, offset, packet, 8, n);
            stream.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }
}

/// <summary>Builds a reply out of TDS tokens.</summary>
public class TokenWriter
{
    public readonly MemoryStream Buffer = new();
    private readonly BinaryWriter w;

    public TokenWriter() { w = new BinaryWriter(Buffer, Encoding.Unicode); }

    public byte[] ToArray() => Buffer.ToArray();
    public void Byte(int b) => w.Write((byte)b);
    public void UShort(int v) => w.Write((ushort)v);
    public void Int(int v) => w.Write(v);
    public void Bytes(byte[] b) => w.Write(b);

    public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>Writes a token whose body starts with its USHORT length.</summary>
    public void Sized(int token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        Byte(token);
        UShort((int)inner.Buffer.Length);
        Bytes(inner.ToArray());
    }

    public void EnvChange(int type, string newValue, string oldValue) =>
        Sized(0xE3, t => { t.Byte(type); t.BVarChar(newValue); t.BVarChar(oldValue); });

    public void EnvChangeBytes(int type, byte[] newValue, byte[] oldValue) =>
        Sized(0xE3, t => { t.Byte(type); t.Byte(newValue.Length); t.Bytes(newValue); t.Byte(oldValue.Length); t.Bytes(oldValue); });

    /// <summary>An ERROR (class above 10) or INFO token.</summary>
    public void Message(int number, int cls, string text, string server, int state = 1) =>
        Sized(cls > 10 ? 0xAA : 0xAB, t =>
        {
            // The line number is always 1 and the procedure name empty, where SQL Server reports
            // the statement's line and any procedure.
            t.Int(number); t.Byte(state); t.Byte(cls); t.USVarChar(text); t.BVarChar(server); t.BVarChar(""); t.Int(1);
        });

    public const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

    public void Done(int token, int status, long rows)
    {
        Byte(token); UShort(status); UShort(0xC1); w.Write(rows);
    }

    public void Columns(IList<Column> columns, IList<object[]> rows)
    {
        Byte(0x81);
        UShort(columns.Count);
        bool[] plp = new bool[columns.Count];
        for (int i = 0; i < columns.Count; i++)
        {
            Column c = columns[i];
            Int(0);
            UShort(0x0001 | 0x0008);
            switch (c.Kind)
            {
                case ColumnKind.Int: Byte(0x26); Byte(4); break;
                case ColumnKind.BigInt: Byte(0x26); Byte(8); break;
                case ColumnKind.Bit: Byte(0x68); Byte(1); break;
                case ColumnKind.Decimal: Byte(0x6A); Byte(DecimalBytes(c.Precision) + 1); Byte(c.Precision); Byte(c.Scale); break;
                case ColumnKind.DateTime: Byte(0x6F); Byte(8); break;
                case ColumnKind.Float: Byte(0x6D); Byte(8); break;
                default:
                    // A text column is sent as nvarchar(max) only when some row holds more than
                    // 4000 characters, otherwise as nvarchar(4000); SQL Server takes this from the
                    // column's declared type.
                    plp[i] = rows.Any(r => Text(r[i])?.Length > 4000);
                    Byte(0xE7); UShort(plp[i] ? 0xFFFF : 8000); Bytes(TdsStream.Collation); break;
            }
            BVarChar(c.Name);
        }
        foreach (object[] row in rows)
        {
            Byte(0xD1);
            for (int i = 0; i < columns.Count; i++) Value(columns[i], row[i], plp[i]);
        }
    }

    private static string Text(object v) => v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);

    private static int DecimalBytes(int precision) => precision <= 9 ? 4 : precision <= 19 ? 8 : precision <= 28 ? 12 : 16;

    private void Value(Column c, object v, bool plp)
    {
        if (c.Kind == ColumnKind.NVarChar)
        {
            string s = Text(v);
            if (plp)
            {
                if (s == null) { w.Write(ulong.MaxValue); return; }
                byte[] b = Encoding.Unicode.GetBytes(s);
                w.Write((ulong)b.Length);
                if (b.Length > 0) { Int(b.Length); Bytes(b); }
                Int(0);
            }
            else if (s == null) UShort(0xFFFF);
            else { UShort(s.Length * 2); Bytes(Encoding.Unicode.GetBytes(s)); }
            return;
        }
        if (v == null) { Byte(0); return; }
        switch (c.Kind)
        {
            case ColumnKind.Int: Byte(4); Int((int)Values.ToLong(v)); break;
            case ColumnKind.BigInt: Byte(8); w.Write(Values.ToLong(v)); break;
            case ColumnKind.Bit: Byte(1); Byte(Values.ToLong(v) != 0 ? 1 : 0); break;
            case ColumnKind.Float: Byte(8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); break;
            case ColumnKind.DateTime:
                DateTime d = Values.ToDateTime(v);
                Byte(8);
                Int((d.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            case ColumnKind.Decimal:
                decimal m = Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), c.Scale);
                BigInteger unscaled = new BigInteger(Math.Abs(m) * (decimal)Math.Pow(10, c.Scale));
                int size = DecimalBytes(c.Precision);
                byte[] magnitude = new byte[size];
                byte[] raw = unscaled.ToByteArray();
                Array.Copy(raw, magnitude, Math.Min(raw.Length, size));
                Byte(size + 1); Byte(m < 0 ? 0 : 1); Bytes(magnitude);
                break;
        }
    }
}

/// <summary>Reads the parts of a client message.</summary>
public class TdsReader
{
    private readonly byte[] data;
    public int Pos;

    public TdsReader(byte[] data, int pos = 0) { this.data = data; Pos = pos; }

    public bool AtEnd => Pos >= data.Length;
    public byte Byte() => data[Pos++];
    public ushort UShort() { ushort v = BitConverter.ToUInt16(data, Pos); Pos += 2; return v; }
    public int Int() { int v = BitConverter.ToInt32(data, Pos); Pos += 4; return v; }
    public byte[] Bytes(int n) { byte[] b = data[Pos..(Pos + n)]; Pos += n; return b; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    public void SkipAllHeaders() { int length = BitConverter.ToInt32(data, Pos); Pos += length; }

    /// <summary>Reads a parameter's TYPE_INFO and value, given as the .NET value SQLite binds.</summary>
    public object TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
            {
                Byte();
                int len = Byte();
                if (len == 0) return null;
                byte[] b = Bytes(len);
                return type switch
                {
                    0x26 => len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b),
                    0x68 => (long)b[0],
                    0x6D => len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    0x24 => new Guid(b).ToString(),
                    _ => Values.Format(len == 4
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3))
                };
            }
            case 0x6A: case 0x6C:
            {
                Byte(); Byte();
                int scale = Byte();
                int len = Byte();
                if (len == 0) return null;
                int sign = Byte();
                BigInteger magnitude = new BigInteger(Bytes(len - 1), isUnsigned: true);
                // Decimal and numeric parameters come back as double, so digits beyond double
                // precision are lost, where SQL Server keeps the exact value.
                double value = (double)magnitude / Math.Pow(10, scale);
                return sign == 0 ? -value : value;
            }
            case 0x28: case 0x29: case 0x2A: case 0x2B:
            {
                int scale = type == 0x28 ? 0 : Byte();
                int len = Byte();
                if (len == 0) return null;
                byte[] b = Bytes(len);
                int timeLen = type == 0x28 ? 0 : scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                byte[] t = new byte[8];
                Array.Copy(b, t, timeLen);
                DateTime d = DateTime.MinValue.AddTicks((long)(BitConverter.ToUInt64(t) * Math.Pow(10, 7 - scale)));
                if (type != 0x29) d = d.AddDays(b[timeLen] | (b[timeLen + 1] << 8) | (b[timeLen + 2] << 16));
                return Values.Format(d);
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
            {
                int max = UShort();
                bool text = type != 0xA5 && type != 0xAD;
                if (text) Bytes(5);
                byte[] b;
                if (max == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(Bytes(8));
                    if (total == ulong.MaxValue) return null;
                    var ms = new MemoryStream();
                    for (int chunk = Int(); chunk != 0; chunk = Int()) ms.Write(Bytes(chunk));
                    b = ms.ToArray();
                }
                else
                {
                    int len = UShort();
                    if (len == 0xFFFF) return null;
                    b = Bytes(len);
                }
                if (!text) return b;
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
            case 0x30: return (long)Byte();
            case 0x32: return (long)Byte();
            case 0x34: return (long)(short)UShort();
            case 0x38: return (long)Int();
            case 0x7F: return BitConverter.ToInt64(Bytes(8));
            case 0x3E: return BitConverter.ToDouble(Bytes(8));
            default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " at " + Pos + ": " + Convert.ToHexString(data));
        }
    }
}

public static class Values
{
    public static long ToLong(object v) => v switch
    {
        long l => l,
        double d => (long)d,
        string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : s.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0 : (long)double.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture)
    };

    public static string Format(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    public static DateTime ToDateTime(object v) =>
        DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
}
