// Stand-in for SQL Server. No SQL Server can be had here, so this small server lets the library's
// SQL Server code run: it listens on 127.0.0.1 and speaks the part of TDS 7.4 that Mono's SqlClient
// sends (PRELOGIN, LOGIN7, SQL batches, RPC for sp_executesql and stored procedures, and transaction
// manager requests; no TLS, no authentication, no attention packets). Every statement is handed on to
// SQLite through Microsoft.Data.Sqlite, in a file database in WAL mode shared by all connections.
// Usage: SqlServer <port> <database file>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

static class Program
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly ConcurrentDictionary<string, string> Procedures = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the name and the text after AS are kept, and only in memory, so the parameter list is
    /// never checked and procedures vanish when the process ends; SQL Server stores procedures in
    /// the database and refuses a second one of the same name, while here the new text replaces the
    /// old.
    /// </summary>
    static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+?)(?:\s+@.*?)?\s+AS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static string connectionString;
    static long lastTransaction;

    static void Main(string[] args)
    {
        connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
        using (SqliteConnection db = new SqliteConnection(connectionString))
        {
            db.Open();
            new SqliteCommand("PRAGMA journal_mode=WAL", db).ExecuteNonQuery();
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (SqliteConnection db = new SqliteConnection(connectionString))
        {
            db.Open();
            NetworkStream stream = client.GetStream();
            byte[] transaction = new byte[8];
            try
            {
                while (ReadMessage(stream, out byte type, out byte[] data))
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: Login(w); break;
                        case 0x01: Batch(db, w, Encoding.Unicode.GetString(data, Header(data), data.Length - Header(data))); break;
                        case 0x03: Rpc(db, w, data); break;
                        case 0x0E: transaction = Transaction(db, w, BitConverter.ToUInt16(data, Header(data)), transaction); break;
                        default: throw new NotSupportedException("TDS message type " + type);
                    }
                    Send(stream, reply.ToArray());
                }
            }
            catch (Exception e)
            {
                // A fault ends this connection only, never the server.
                Console.WriteLine(e.Message);
            }
        }
    }

    // Reads one message, which may span several packets; false when the client has gone.
    static bool ReadMessage(Stream stream, out byte type, out byte[] data)
    {
        MemoryStream message = new MemoryStream();
        type = 0;
        data = null;
        while (true)
        {
            byte[] header = ReadExactly(stream, 8);
            if (header == null) return false;
            type = header[0];
            byte[] body = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
            if (body == null) return false;
            message.Write(body, 0, body.Length);
            if ((header[1] & 0x01) != 0) break;
        }
        data = message.ToArray();
        return true;
    }

    static byte[] ReadExactly(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0) return null;
        return buffer;
    }

    // Sends a reply as tabular result packets of at most 4096 bytes.
    static void Send(Stream stream, byte[] data)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            // Packets are always 4096 bytes at most, whatever packet size the client asked for at
            // login, unlike SQL Server, which uses the negotiated size.
            int n = Math.Min(4096 - 8, data.Length - offset);
            bool last = offset + n == data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }, 0, 8);
            stream.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
    }

    // The length of ALL_HEADERS, which leads batch, RPC and transaction requests.
    static int Header(byte[] data) => BitConverter.ToInt32(data, 0);

    static void PreLogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty) and MARS (off).
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; offset += options[i].Length, i++)
        {
            w.Write((byte)i);
            w.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
        }
        w.Write((byte)0xFF);
        foreach (byte[] option in options) w.Write(option);
    }

    static void Login(BinaryWriter w)
    {
        EnvChange(w, 7, Collation, new byte[0], 1);
        EnvChange(w, 1, Encoding.Unicode.GetBytes("master"), Encoding.Unicode.GetBytes("master"), 2);
        byte[] name = Encoding.Unicode.GetBytes("SQLite stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write((byte)(name.Length / 2));
        w.Write(name);
        w.Write(new byte[] { 1, 0, 0, 0 });
        Done(w, 0xFD, 0, 0);
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue, int unit)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)(newValue.Length / unit));
        w.Write(newValue);
        w.Write((byte)(oldValue.Length / unit));
        w.Write(oldValue);
    }

    static void Done(BinaryWriter w, byte token, ushort status, long count, ushort command = 0)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static void Batch(SqliteConnection db, BinaryWriter w, string sql)
    {
        Match procedure = CreateProcedure.Match(sql);
        if (procedure.Success)
        {
            Procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
            Done(w, 0xFD, 0, 0);
            return;
        }
        Execute(db, w, sql, new List<KeyValuePair<string, object>>(), 0xFD, 0xFD);
    }

    static void Rpc(SqliteConnection db, BinaryWriter w, byte[] d)
    {
        int pos = Header(d);
        ushort nameLength = BitConverter.ToUInt16(d, pos);
        pos += 2;
        string name = null;
        int procId = 0;
        if (nameLength == 0xFFFF)
            procId = BitConverter.ToUInt16(d, pos);
        else
            name = Encoding.Unicode.GetString(d, pos, nameLength * 2);
        pos += (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
        while (pos < d.Length)
        {
            string parameter = Encoding.Unicode.GetString(d, pos + 1, d[pos] * 2);
            pos += 1 + d[pos] * 2 + 1;
            values.Add(new KeyValuePair<string, object>(parameter, ReadValue(d, ref pos)));
        }
        string sql;
        // Of the procedures a client can name by number, only 10, sp_executesql, runs here: its
        // first value is the statement and its second the parameter declarations, which are
        // dropped; SQL Server also accepts the others, such as sp_prepare.
        if (procId == 10)
        {
            sql = (string)values[0].Value;
            values.RemoveRange(0, 2);
        }
        else if (name == null || !Procedures.TryGetValue(name, out sql))
        {
            Error(w, 0xFE, 2812, "Could not find stored procedure '" + (name ?? "#" + procId) + "'.");
            return;
        }
        Execute(db, w, sql, values, 0xFF, 0xFE);
    }

    // Reads an RPC parameter's TYPE_INFO and value: INTN, NVARCHAR (PLP when its max length is 0xFFFF)
    // and NTEXT.
    static object ReadValue(byte[] d, ref int pos)
    {
        byte type = d[pos++];
        int length;
        switch (type)
        {
            case 0x26:
                length = d[pos + 1];
                pos += 2 + length;
                if (length == 0) return DBNull.Value;
                return length == 1 ? d[pos - 1] : length == 2 ? BitConverter.ToInt16(d, pos - 2) : length == 4 ? BitConverter.ToInt32(d, pos - 4) : BitConverter.ToInt64(d, pos - 8);
            case 0xE7:
                ushort max = BitConverter.ToUInt16(d, pos);
                pos += 2 + 5;
                if (max != 0xFFFF)
                {
                    length = BitConverter.ToUInt16(d, pos);
                    pos += 2;
                    return length == 0xFFFF ? DBNull.Value : Text(d, ref pos, length);
                }
                pos += 8;
                if (BitConverter.ToUInt64(d, pos - 8) == ulong.MaxValue) return DBNull.Value;
                StringBuilder plp = new StringBuilder();
                while ((length = BitConverter.ToInt32(d, pos)) != 0)
                {
                    pos += 4;
                    plp.Append(Text(d, ref pos, length));
                }
                pos += 4;
                return plp.ToString();
            case 0x63:
                pos += 4 + 5;
                length = BitConverter.ToInt32(d, pos);
                pos += 4;
                return length == -1 ? DBNull.Value : Text(d, ref pos, length);
            default:
                throw new NotSupportedException("RPC parameter type 0x" + type.ToString("X2"));
        }
    }

    static string Text(byte[] d, ref int pos, int length)
    {
        pos += length;
        return Encoding.Unicode.GetString(d, pos - length, length);
    }

    // Runs the statements and writes each result set, ending it with a DONEINPROC in a procedure or a
    // DONE in a batch; the rows affected go in the last token only.
    static void Execute(SqliteConnection db, BinaryWriter w, string sql, List<KeyValuePair<string, object>> values, byte resultDone, byte lastDone)
    {
        long start = w.BaseStream.Position;
        try
        {
            SqliteCommand command = new SqliteCommand(sql, db);
            foreach (KeyValuePair<string, object> value in values)
                command.Parameters.AddWithValue(value.Key, value.Value);
            int affected;
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0) Result(w, reader, resultDone);
                } while (reader.NextResult());
                affected = reader.RecordsAffected;
            }
            if (lastDone == 0xFE)
            {
                w.Write((byte)0x79);
                w.Write(0);
            }
            Done(w, lastDone, (ushort)(affected < 0 ? 0 : 0x10), Math.Max(affected, 0));
        }
        catch (Exception e)
        {
            // On failure everything written for this request is discarded and only the error goes
            // out, whereas SQL Server still sends the result sets produced before the failing
            // statement; the error carries SQLite's code and message, such as no such table:
            // Missing, not SQL Server's own number and wording.
            w.BaseStream.SetLength(start);
            Error(w, lastDone, (e as SqliteException)?.SqliteErrorCode ?? 50000, e.Message);
        }
    }

    static void Result(BinaryWriter w, SqliteDataReader reader, byte done)
    {
        List<object[]> rows = new List<object[]>();
        Type[] declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
        while (reader.Read())
        {
            object[] row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        // A column is INTN when every value is an integer, FLTN when every value is a number, else
        // NVARCHAR; a column of nulls only takes its declared type.
        byte[] types = new byte[declared.Length];
        for (int i = 0; i < types.Length; i++)
        {
            List<object> column = rows.Select(r => r[i]).Where(v => v != DBNull.Value).ToList();
            bool integer = column.Count > 0 ? column.All(v => v is long) : declared[i] == typeof(long);
            bool number = column.Count > 0 ? column.All(v => v is long || v is double) : declared[i] == typeof(double);
            // SQL Server describes each column by its declared type; here the type comes from the
            // values, every integer goes out as an 8-byte INTN so an INT column reads back as
            // long, and all text goes out as NVARCHAR of 8000 bytes.
            types[i] = integer ? (byte)0x26 : number ? (byte)0x6D : (byte)0xE7;
        }
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            w.Write(0);
            w.Write((ushort)0x0001);
            w.Write(types[i]);
            if (types[i] == 0xE7)
            {
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else w.Write((byte)8);
            string name = reader.GetName(i);
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] == 0xE7)
                {
                    byte[] text = row[i] == DBNull.Value ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                    w.Write((ushort)(text == null ? 0xFFFF : text.Length));
                    if (text != null) w.Write(text);
                }
                else if (row[i] == DBNull.Value) w.Write((byte)0);
                else
                {
                    w.Write((byte)8);
                    if (types[i] == 0x26) w.Write(Convert.ToInt64(row[i])); else w.Write(Convert.ToDouble(row[i]));
                }
            }
        }
        Done(w, done, 0x11, rows.Count, 0xC1);
    }

    static void Error(BinaryWriter w, byte done, int number, string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        byte[] server = Encoding.Unicode.GetBytes("standin");
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
        w.Write(number);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)(text.Length / 2));
        w.Write(text);
        w.Write((byte)(server.Length / 2));
        w.Write(server);
        w.Write((byte)0);
        w.Write(1);
        Done(w, done, 0x02, 0);
    }

    // Begin (5), commit (7) and rollback (8); returns the descriptor of the transaction now open.
    static byte[] Transaction(SqliteConnection db, BinaryWriter w, ushort request, byte[] descriptor)
    {
        try
        {
            new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", db).ExecuteNonQuery();
        }
        catch (SqliteException e)
        {
            Error(w, 0xFD, e.SqliteErrorCode, e.Message);
            return descriptor;
        }
        if (request == 5)
        {
            byte[] begun = BitConverter.GetBytes(Interlocked.Increment(ref lastTransaction));
            EnvChange(w, 8, begun, new byte[0], 1);
            descriptor = begun;
        }
        else
        {
            EnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[0], descriptor, 1);
            descriptor = new byte[8];
        }
        Done(w, 0xFD, 0, 0);
        return descriptor;
    }
}
