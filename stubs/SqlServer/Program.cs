// Stand-in for SQL Server, which can't be had here: it listens on 127.0.0.1 at the port given,
// speaks as much TDS as the pages' SqlClient uses (pre-login, login, SQL batches, pooled
// connections) and runs each batch in an in-memory SQLite database set up by the schema file given.
// Usage: SqlServer PORT SCHEMA.sql
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

var db = new SqliteConnection("Data Source=:memory:");
db.Open();
using (var schema = db.CreateCommand())
{
    schema.CommandText = File.ReadAllText(args[1]);
    schema.ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    client.NoDelay = true;
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            var (type, data) = Read(stream);
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            if (type == 0x12)
            {
                // VERSION and ENCRYPTION (0x02: not supported, so no TLS), then their values.
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            }
            else if (type == 0x10)
            {
                var name = Encoding.Unicode.GetBytes("SqlServer");
                w.Write((byte)0xAD);
                w.Write((short)(10 + name.Length));
                w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                w.Write(name);
                w.Write(new byte[] { 16, 0, 0, 0 });
                Done(w, 0, 0);
            }
            else if (type == 0x01)
            {
                // The text follows ALL_HEADERS, whose first 4 bytes give their total length.
                int headers = BitConverter.ToInt32(data, 0);
                Run(w, Encoding.Unicode.GetString(data, headers, data.Length - headers));
            }
            Send(stream, reply.ToArray());
        }
    }
    catch (IOException)
    {
    }
}

void Run(BinaryWriter w, string sql)
{
    lock (db)
    {
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                // COLMETADATA: every column is sent as a nullable NVARCHAR(4000).
                w.Write((byte)0x81);
                w.Write((short)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0, 0x34 });
                    BVarChar(w, reader.GetName(i));
                }
                long rows = 0;
                for (; reader.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var value = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(reader.GetValue(i).ToString()!);
                        w.Write((short)(value?.Length ?? -1));
                        w.Write(value ?? []);
                    }
                }
                Done(w, 0x11, rows);
            } while (reader.NextResult());
            Done(w, 0, 0);
        }
        catch (SqliteException e)
        {
            // ERROR token of class 16, so that the client throws a SqlException with this message.
            w.Write((byte)0xAA);
            w.Write((short)(14 + 2 * e.Message.Length));
            w.Write(e.SqliteErrorCode);
            w.Write(new byte[] { 1, 16 });
            w.Write((short)e.Message.Length);
            w.Write(Encoding.Unicode.GetBytes(e.Message));
            w.Write(new byte[6]);
            Done(w, 2, 0);
        }
    }
}

static void BVarChar(BinaryWriter w, string text)
{
    w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}

static void Done(BinaryWriter w, short status, long rows)
{
    w.Write((byte)0xFD);
    w.Write(status);
    w.Write((short)0);
    w.Write(rows);
}

// A message may span several packets; the last has bit 0 of its status set.
static (byte, byte[]) Read(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

// Replies go out as tabular result packets (0x04) of at most 4096 bytes.
static void Send(Stream stream, byte[] data)
{
    int at = 0;
    do
    {
        int n = Math.Min(4088, data.Length - at);
        byte last = (byte)(at + n == data.Length ? 1 : 0);
        stream.Write([4, last, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0]);
        stream.Write(data, at, n);
        at += n;
    } while (at < data.Length);
}
