// Stand-in for the host's SQL Server: listens on 127.0.0.1 and speaks the part of the TDS protocol
// that Mono's System.Data.SqlClient uses for DatabaseHelper's calls, running each statement on
// SQLite. Arguments: port, database file, then SQL files to run after the schema when that file is new.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

public static class SqlServer
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1], args.Skip(2).ToArray());
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts serving the database on the port (0: a free one) and returns that port.</summary>
    public static int Start(int port, string database, params string[] sqlFiles)
    {
        if (!File.Exists(database))
            using (var db = Open(database))
            {
                var schema = new StreamReader(typeof(SqlServer).Assembly.GetManifestResourceStream("schema.sql")).ReadToEnd();
                foreach (string sql in sqlFiles.Select(File.ReadAllText).Prepend(schema))
                    new SqliteCommand(sql, db).ExecuteNonQuery();
            }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, database)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static SqliteConnection Open(string database)
    {
        var db = new SqliteConnection("Data Source=" + database);
        db.Open();
        return db;
    }

    // Each connection is served on its own thread; a failed statement closes it, which the client reports.
    static void Serve(TcpClient client, string database)
    {
        using (client)
        using (var db = Open(database))
            try
            {
                var reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    var message = new MemoryStream();
                    byte[] header;
                    do
                    {
                        header = reader.ReadBytes(8);
                        int length = (header[2] << 8 | header[3]) - 8;
                        message.Write(reader.ReadBytes(length), 0, length);
                    } while ((header[1] & 0x01) == 0);
                    byte[] m = message.ToArray();
                    byte[] reply;
                    if (header[0] == 0x12) // PRELOGIN: VERSION, ENCRYPTION not supported
                        reply = new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 };
                    else if (header[0] == 0x10) // LOGIN7: ENVCHANGE collation, LOGINACK TDS 7.4, DONE
                        reply = new byte[] { 0xE3, 8, 0, 7, 5 }.Concat(Collation)
                            .Concat(new byte[] { 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 0, 0, 0, 0 }).Concat(Done(0)).ToArray();
                    else if (header[0] == 0x01) // SQL batch after ALL_HEADERS
                    {
                        int start = BitConverter.ToInt32(m, 0);
                        reply = Execute(db, Encoding.Unicode.GetString(m, start, m.Length - start));
                    }
                    else if (header[0] == 0x03) // RPC sp_executesql: statement, declarations, NVARCHAR values
                    {
                        var values = new List<string[]>();
                        for (int p = BitConverter.ToInt32(m, 0) + 6; p < m.Length; )
                        {
                            int value = p + 1 + m[p] * 2 + 11, length = BitConverter.ToUInt16(m, value - 2);
                            values.Add(new[] { Encoding.Unicode.GetString(m, p + 1, m[p] * 2), Encoding.Unicode.GetString(m, value, length) });
                            p = value + length;
                        }
                        reply = Execute(db, values[0][1], values.Skip(2).ToArray());
                    }
                    else
                        continue;
                    int size = reply.Length + 8;
                    reader.BaseStream.Write(new byte[] { 0x04, 0x01, (byte)(size >> 8), (byte)size, 0, 0, 1, 0 }.Concat(reply).ToArray(), 0, size);
                }
            }
            catch (Exception) { }
    }

    // SQLite has no IF NOT EXISTS (query) BEGIN statements END: the stand-in runs it itself.
    static byte[] Execute(SqliteConnection db, string sql, params string[][] parameters)
    {
        var condition = Regex.Match(sql, @"(?s)^\s*IF NOT EXISTS\s*\((.*?)\)\s*BEGIN(.*)END\s*$");
        if (condition.Success)
        {
            if (new SqliteCommand(condition.Groups[1].Value, db).ExecuteScalar() != null)
                return Done(0);
            sql = condition.Groups[2].Value;
        }
        var command = new SqliteCommand(sql, db);
        foreach (string[] parameter in parameters)
            command.Parameters.AddWithValue(parameter[0], parameter[1]);
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            if (reader.FieldCount == 0)
                return Done(reader.RecordsAffected);
            bool more = reader.Read();
            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)0x81); // COLMETADATA: user type, flags, INTN(8) or NVARCHAR(4000), name
            w.Write((short)reader.FieldCount);
            var numbers = new bool[reader.FieldCount];
            for (int i = 0; i < numbers.Length; i++)
            {
                numbers[i] = more && reader.GetValue(i) is long;
                w.Write(new byte[] { 0, 0, 0, 0, 1, 0 }.Concat(numbers[i] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation)).ToArray());
                w.Write((byte)reader.GetName(i).Length);
                w.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
            }
            int count = 0;
            for (; more; more = reader.Read(), count++)
            {
                w.Write((byte)0xD1); // ROW: NVARCHAR NULL is length FFFF
                for (int i = 0; i < numbers.Length; i++)
                {
                    byte[] value = numbers[i] ? BitConverter.GetBytes(reader.GetInt64(i)) : Encoding.Unicode.GetBytes(reader.GetValue(i).ToString());
                    if (numbers[i]) w.Write((byte)8);
                    else w.Write((short)(reader.IsDBNull(i) ? -1 : value.Length));
                    w.Write(value);
                }
            }
            w.Write(Done(count));
            return ((MemoryStream)w.BaseStream).ToArray();
        }
    }

    // DONE with its row count
    static byte[] Done(long count)
    {
        return new byte[] { 0xFD, 0x10, 0, 0xC1, 0 }.Concat(BitConverter.GetBytes(count)).ToArray();
    }
}
