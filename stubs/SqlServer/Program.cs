// A stand-in for SQL Server: TDS 7.4 on 127.0.0.1:1433 for SqlClient; PostgreSQL does the work.
#:package Npgsql@10.0.3
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => { using (client) try { Serve(client.GetStream()); } catch (IOException) { } }).Start();
}

static void Serve(NetworkStream net)
{
    using var pg = new NpgsqlConnection("Host=localhost;Username=postgres;Password=postgres");
    pg.Open();
    for (var head = new byte[8]; ;)
    {
        var msg = new MemoryStream();
        do
        {
            net.ReadExactly(head);
            var body = new byte[(head[2] << 8 | head[3]) - 8];
            net.ReadExactly(body);
            msg.Write(body);
        } while ((head[1] & 1) == 0);
        var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        // Any LOGIN7 gets LOGINACK without its user name or password being read, whereas SQL
        // Server rejects a login it cannot verify; queries then run through the PostgreSQL
        // connection opened above with its own fixed connection string.
        if (head[0] == 0x12) // PRELOGIN: VERSION, ENCRYPTION = not supported
            w.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
        else if (head[0] == 0x10) // LOGIN7: LOGINACK, ENVCHANGE collation, DONE
            w.Write([0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 0, 0, 0, 0, 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xFD, .. new byte[12]]);
        else
            try { Run(Command(pg, head[0], msg.ToArray()), w); }
            catch (NpgsqlException e) { Error(w, e.Message); }
        var data = ((MemoryStream)w.BaseStream).ToArray();
        for (int i = 0; i < data.Length; i += 4088)
        {
            int n = Math.Min(4088, data.Length - i);
            net.Write([4, (byte)(i + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0]);
            net.Write(data, i, n);
        }
    }
}

// A batch as it is; a procedure call as SELECT * FROM name(param => @param, ...).
static NpgsqlCommand Command(NpgsqlConnection pg, byte type, byte[] msg)
{
    var r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
    r.ReadBytes(r.ReadInt32() - 4);
    if (type == 0x01) return new NpgsqlCommand(new string(r.ReadChars(msg.Length)), pg);
    var cmd = new NpgsqlCommand(new string(r.ReadChars(r.ReadUInt16())), pg);
    for (r.ReadUInt16(); r.BaseStream.Position < msg.Length;)
    {
        var param = new string(r.ReadChars(r.ReadByte()));
        var status = r.ReadByte();
        bool intn = r.ReadByte() == 0x26; // else NVARCHAR
        r.ReadBytes(intn ? 1 : 7);
        int n = intn ? r.ReadByte() : r.ReadUInt16();
        object value = intn ? n == 0 ? DBNull.Value : n == 4 ? (object)r.ReadInt32() : r.ReadInt64()
            : n == 0xFFFF ? DBNull.Value : new string(r.ReadChars(n / 2));
        if ((status & 2) != 0) continue; // no value: the default applies
        cmd.Parameters.AddWithValue(param[1..], value);
    }
    var args = cmd.Parameters.Select(p => $"{p.ParameterName} => @{p.ParameterName}");
    cmd.CommandText = $"SELECT * FROM {cmd.CommandText}({string.Join(", ", args)})";
    return cmd;
}

// Whole numbers go back as INTN, all else as NVARCHAR text.
static void Run(NpgsqlCommand cmd, BinaryWriter w)
{
    using var rd = cmd.ExecuteReader();
    do
    {
        if (rd.FieldCount == 0) continue;
        var size = new int[rd.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)size.Length);
        for (int i = 0; i < size.Length; i++)
        {
            var t = rd.GetFieldType(i);
            // A short is widened to 4 bytes, and a decimal, date or bool column reaches SqlClient
            // as a string, whereas SQL Server sends each of these with its own type.
            size[i] = t == typeof(long) ? 8 : t == typeof(int) || t == typeof(short) ? 4 : 0;
            w.Write([0, 0, 0, 0, 1, 0]); // user type; nullable
            w.Write(size[i] > 0 ? [0x26, (byte)size[i]] : [0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34]);
            w.Write((byte)rd.GetName(i).Length);
            w.Write(rd.GetName(i).ToCharArray());
        }
        long rows = 0;
        for (; rd.Read(); rows++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < size.Length; i++)
            {
                object v = rd.GetValue(i) ?? DBNull.Value;
                byte[] bytes = v is DBNull ? [] : size[i] > 0
                    ? BitConverter.GetBytes(Convert.ToInt64(v))[..size[i]] : Encoding.Unicode.GetBytes(v.ToString());
                if (size[i] > 0) w.Write((byte)bytes.Length);
                else w.Write((ushort)(v is DBNull ? 0xFFFF : bytes.Length));
                w.Write(bytes);
            }
        }
        Done(w, 0x11, rows);
    } while (rd.NextResult());
    Done(w, 0x10, Math.Max(rd.RecordsAffected, 0));
}

// Every PostgreSQL failure goes out with one fixed error number, whereas SQL Server sends a number
// that depends on the error.
static void Error(BinaryWriter w, string text) // ERROR, class 16, and DONE with the error bit
{
    w.Write((byte)0xAA);
    w.Write((ushort)(14 + 2 * text.Length));
    w.Write([0x50, 0xC3, 0, 0, 1, 16]);
    w.Write((ushort)text.Length);
    w.Write(text.ToCharArray());
    w.Write(new byte[6]);
    Done(w, 2, 0);
}

static void Done(BinaryWriter w, int status, long rows)
{
    w.Write((byte)0xFD);
    w.Write(status); // and current command 0
    w.Write(rows);
}
