// Stand-in for SQL Server: speaks enough TDS 7.4 for System.Data.SqlClient under Mono (PRELOGIN
// without encryption, LOGIN7 accepting any SQL login, SQL batches, RPC calls of sp_executesql,
// transaction manager requests) and hands the SQL to SQLite through TSqlRunner.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace RalvavanStubs;

sealed class TdsServer(string databaseFile)
{
    const int PacketSize = 4096;
    // SQL_Latin1_General_CP1_CI_AS
    internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static long lastTransaction;

    public void Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient client)
    {
        using TcpClient _ = client;
        using var sqlite = new SqliteConnection("Data Source=" + databaseFile);
        sqlite.Open();
        var runner = new TSqlRunner(sqlite);
        NetworkStream stream = client.GetStream();
        byte packetId = 0;
        // The descriptor of the connection's transaction, as its ENVCHANGE tokens carry it.
        var transaction = new byte[8];
        try
        {
            while (ReadMessage(stream, out byte type, out byte status) is byte[] payload)
            {
                var w = new TokenWriter();
                if ((status & 0x08) != 0)
                {
                    // Reset connection: what a pooled connection left open is rolled back.
                    runner.Rollback();
                    w.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
                }
                switch (type)
                {
                    case 0x12: w = PreLogin(); break;
                    case 0x10: Login(payload, w); break;
                    case 0x01: Batch(runner, Encoding.Unicode.GetString(payload.AsSpan(SkipHeaders(payload))), new Dictionary<string, object?>(), w); break;
                    case 0x03: Rpc(runner, payload, w); break;
                    case 0x0E: Transaction(runner, payload, w, transaction); break;
                    // An attention is answered at once with a DONE carrying the attention bit.
                    // Each request runs to its end before the next message is read, so, unlike SQL
                    // Server, no running batch is cancelled.
                    case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                    default: throw new InvalidDataException("TDS packet type " + type + " is not served.");
                }
                byte[] data = w.ToArray();
                int offset = 0;
                do
                {
                    int length = Math.Min(PacketSize - 8, data.Length - offset);
                    var packet = new byte[length + 8];
                    packet[0] = 0x04;
                    packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                    BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                    packet[5] = 0x33;
                    packet[6] = ++packetId;
                    Buffer.BlockCopy(data, offset, packet, 8, length);
                    stream.Write(packet);
                    offset += length;
                } while (offset < data.Length);
            }
        }
        catch (Exception ex)
        {
            // The client went away, or sent what is not served: this connection ends.
            if (ex is not (IOException or SocketException or EndOfStreamException)) Console.Error.WriteLine(ex.Message);
        }
        runner.Rollback();
    }

    // Reads the packets of one message; null when the client closed the connection.
    static byte[]? ReadMessage(Stream s, out byte type, out byte status)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = status = 0;
        do
        {
            if (s.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8) return null;
            type = header[0];
            status |= header[1];
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            s.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    static int SkipHeaders(byte[] payload) => BinaryPrimitives.ReadInt32LittleEndian(payload);

    static TokenWriter PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off).
        var w = new TokenWriter();
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0, 1, 2, 4 };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Byte(tokens[i]);
            w.UInt16BigEndian(offset);
            w.UInt16BigEndian(options[i].Length);
            offset += options[i].Length;
        }
        w.Byte(0xFF);
        foreach (byte[] o in options) w.Bytes(o);
        return w;
    }

    static void Login(byte[] payload, TokenWriter w)
    {
        // Any SQL login is accepted: sign-in is not rebuilt.
        int dbOffset = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(68));
        int dbLength = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(70));
        // The requested database is neither checked nor switched: any name is reported back and
        // every name runs on the one SQLite file. SQL Server refuses a login to a database that
        // does not exist.
        string database = dbLength > 0 ? Encoding.Unicode.GetString(payload, dbOffset, dbLength * 2) : "master";
        w.EnvChange(1, TokenWriter.BVarChar(database), TokenWriter.BVarChar("master"));
        w.EnvChange(7, Collation, Array.Empty<byte>());
        w.EnvChange(4, TokenWriter.BVarChar(PacketSize.ToString()), TokenWriter.BVarChar(PacketSize.ToString()));
        var ack = new TokenWriter();
        ack.Byte(1);
        ack.UInt32BigEndian(0x74000004);
        ack.Bytes(TokenWriter.BVarChar("Microsoft SQL Server"));
        ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        w.Byte(0xAD);
        w.UInt16((ushort)ack.Length);
        w.Bytes(ack.ToArray());
        w.Done(0xFD, 0, 0, 0);
    }

    static void Transaction(TSqlRunner runner, byte[] payload, TokenWriter w, byte[] descriptor)
    {
        int request = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(SkipHeaders(payload)));
        // Only begin, commit and rollback are served; a save point, a promotion or any other
        // request gets an error, where SQL Server would carry it out. The isolation level and name
        // that a begin request carries are ignored.
        switch (request)
        {
            case 5:
                runner.Begin();
                BinaryPrimitives.WriteInt64LittleEndian(descriptor, Interlocked.Increment(ref lastTransaction));
                w.EnvChange(8, descriptor, Array.Empty<byte>());
                break;
            case 7:
                runner.Commit();
                w.EnvChange(9, Array.Empty<byte>(), descriptor);
                break;
            case 8:
                runner.Rollback();
                w.EnvChange(10, Array.Empty<byte>(), descriptor);
                break;
            default:
                w.Error("Transaction request " + request + " is not served.");
                w.Done(0xFD, 0x02, 0, 0);
                return;
        }
        w.Done(0xFD, 0, 0, 0);
    }

    // Runs a batch and writes its results; inProc for the statements of an RPC call.
    static bool Batch(TSqlRunner runner, string sql, IReadOnlyDictionary<string, object?> parameters, TokenWriter w, bool inProc = false)
    {
        byte done = inProc ? (byte)0xFF : (byte)0xFD;
        try
        {
            runner.Run(sql, parameters, result =>
            {
                if (result.Columns != null) w.ResultSet(result);
                w.Done(done, 0x11, (ushort)(result.Columns != null ? 0xC1 : 0), result.RowCount);
            });
        }
        catch (Exception ex)
        {
            w.Error(ex.Message);
            if (!inProc) w.Done(done, 0x02, 0, 0);
            return false;
        }
        if (!inProc) w.Done(done, 0, 0, 0);
        return true;
    }

    static void Rpc(TSqlRunner runner, byte[] payload, TokenWriter w)
    {
        var r = new TdsReader(payload, SkipHeaders(payload));
        int nameLength = r.UInt16();
        // Only sp_executesql is run, given by name or by ID. Any other procedure gets "Could not
        // find stored procedure", where SQL Server would run it.
        string procedure = nameLength == 0xFFFF ? (r.UInt16() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
        r.UInt16();
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            w.Error("Could not find stored procedure '" + procedure + "'.");
            w.Done(0xFE, 0x02, 0, 0);
            return;
        }
        var values = new List<(string Name, byte Status, object? Value, byte[] Raw)>();
        while (!r.End && r.Peek() is not (0x80 or 0xFF))
        {
            string name = r.Unicode(r.Byte()).ToLowerInvariant();
            byte status = r.Byte();
            int start = r.Position;
            object? value = r.TypeAndValue();
            values.Add((name, status, value, payload[start..r.Position]));
        }
        var parameters = new Dictionary<string, object?>();
        // The second value, the parameter declaration list, is skipped. Values keep the types the
        // client sent instead of being converted to the declared types as SQL Server does.
        foreach (var v in values.Skip(2)) parameters[v.Name] = v.Value;
        bool ok = values.Count > 0 && Batch(runner, (string)values[0].Value!, parameters, w, inProc: true);
        w.Byte(0x79);
        w.Int32(0);
        // Output parameters come back as they went, since no statement here assigns them.
        for (int i = 2; i < values.Count; i++)
        {
            if ((values[i].Status & 0x01) == 0) continue;
            w.Byte(0xAC);
            w.UInt16((ushort)i);
            w.Bytes(TokenWriter.BVarChar(values[i].Name));
            w.Byte(0x01);
            w.Int32(0);
            w.UInt16(0x0001);
            w.Bytes(values[i].Raw);
        }
        w.Done(0xFE, ok ? (ushort)0 : (ushort)0x02, 0, 0);
    }
}

/// <summary>Reads the values of an RPC request.</summary>
sealed class TdsReader(byte[] data, int position)
{
    public int Position => position;
    public bool End => position >= data.Length;
    public byte Peek() => data[position];
    public byte Byte() => data[position++];
    public int UInt16() { int v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position)); position += 2; return v; }
    public string Unicode(int chars) { string s = Encoding.Unicode.GetString(data, position, chars * 2); position += chars * 2; return s; }
    ReadOnlySpan<byte> Take(int n) { var s = data.AsSpan(position, n); position += n; return s; }

    public object? TypeAndValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x30: return (long)Byte();
            case 0x32: return (long)Byte();
            case 0x34: return (long)BinaryPrimitives.ReadInt16LittleEndian(Take(2));
            case 0x38: return (long)BinaryPrimitives.ReadInt32LittleEndian(Take(4));
            case 0x7F: return BinaryPrimitives.ReadInt64LittleEndian(Take(8));
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMN
            {
                Byte();
                int length = Byte();
                ReadOnlySpan<byte> v = Take(length);
                if (length == 0) return null;
                if (type == 0x6D) return length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(v) : BinaryPrimitives.ReadDoubleLittleEndian(v);
                if (type == 0x6F)
                {
                    DateTime day = new DateTime(1900, 1, 1).AddDays(length == 8 ? BinaryPrimitives.ReadInt32LittleEndian(v) : BinaryPrimitives.ReadUInt16LittleEndian(v));
                    DateTime time = length == 8 ? day.AddMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(v[4..]) * 10 / 3.0) : day.AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(v[2..]));
                    return time.ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                return length switch
                {
                    1 => (long)v[0],
                    2 => (long)BinaryPrimitives.ReadInt16LittleEndian(v),
                    4 => (long)BinaryPrimitives.ReadInt32LittleEndian(v),
                    _ => BinaryPrimitives.ReadInt64LittleEndian(v),
                };
            }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // VARCHAR
            case 0xAF: // CHAR
            {
                int maxLength = UInt16();
                Take(5);
                Encoding encoding = type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
                if (maxLength != 0xFFFF)
                {
                    int length = UInt16();
                    return length == 0xFFFF ? null : encoding.GetString(Take(length));
                }
                // nvarchar(max): the value comes in chunks.
                if (BinaryPrimitives.ReadUInt64LittleEndian(Take(8)) == ulong.MaxValue) return null;
                var bytes = new List<byte>();
                for (int chunk; (chunk = BinaryPrimitives.ReadInt32LittleEndian(Take(4))) > 0;) bytes.AddRange(Take(chunk).ToArray());
                return encoding.GetString(bytes.ToArray());
            }
            default:
                // Types such as decimal, uniqueidentifier or datetime2 end the call with this
                // error, though SQL Server accepts them as parameters.
                throw new TSqlException("Parameter type 0x" + type.ToString("X2") + " is not served.");
        }
    }
}

/// <summary>Builds the token stream of a response.</summary>
sealed class TokenWriter
{
    readonly MemoryStream m = new();
    public int Length => (int)m.Length;
    public byte[] ToArray() => m.ToArray();
    public void Byte(byte b) => m.WriteByte(b);
    public void Bytes(byte[] b) => m.Write(b);
    public void UInt16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); m.Write(b); }
    public void UInt16BigEndian(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)v); m.Write(b); }
    public void UInt32BigEndian(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); m.Write(b); }
    public void Int32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); m.Write(b); }
    void Int64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); m.Write(b); }

    public static byte[] BVarChar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        bool text = type is 1 or 2 or 4;
        Byte(0xE3);
        UInt16((ushort)(1 + newValue.Length + oldValue.Length + (text ? 0 : 2)));
        Byte(type);
        if (!text) Byte((byte)newValue.Length);
        Bytes(newValue);
        if (!text) Byte((byte)oldValue.Length);
        Bytes(oldValue);
    }

    public void Done(byte token, ushort status, ushort command, long rowCount)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        Int64(rowCount);
    }

    public void Error(string message)
    {
        var e = new TokenWriter();
        e.Int32(50000);
        e.Byte(1);
        e.Byte(16);
        e.UInt16((ushort)message.Length);
        e.Bytes(Encoding.Unicode.GetBytes(message));
        e.Bytes(BVarChar("localhost"));
        e.Byte(0);
        e.Int32(1);
        Byte(0xAA);
        UInt16((ushort)e.Length);
        Bytes(e.ToArray());
    }

    public void ResultSet(StatementResult result)
    {
        Byte(0x81);
        UInt16((ushort)result.Columns!.Length);
        for (int i = 0; i < result.Columns.Length; i++)
        {
            Int32(0);
            UInt16(0x0001);
            switch (result.Types![i])
            {
                case ColumnType.BigInt: Byte(0x26); Byte(8); break;
                case ColumnType.Float: Byte(0x6D); Byte(8); break;
                case ColumnType.DateTime: Byte(0x6F); Byte(8); break;
                default: Byte(0xE7); UInt16(8000); Bytes(TdsServer.Collation); break;
            }
            Bytes(BVarChar(result.Columns[i]));
        }
        foreach (object?[] row in result.Rows)
        {
            Byte(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object? v = row[i];
                switch (result.Types![i])
                {
                    case ColumnType.NVarChar:
                        if (v == null) { UInt16(0xFFFF); break; }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!);
                        UInt16((ushort)text.Length);
                        Bytes(text);
                        break;
                    case ColumnType.DateTime when v is DateTime d:
                        Byte(8);
                        Int32((d.Date - new DateTime(1900, 1, 1)).Days);
                        Int32((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 3 / 10));
                        break;
                    case ColumnType.BigInt when v != null:
                        Byte(8);
                        Int64(Convert.ToInt64(v));
                        break;
                    case ColumnType.Float when v != null:
                        Byte(8);
                        Int64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v)));
                        break;
                    default:
                        Byte(0);
                        break;
                }
            }
        }
    }
}
