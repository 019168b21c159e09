// Stand-in for SQL Server Express, not the real server: it answers the SQL Server Browser's
// instance look-up and speaks only the TDS that the page's SqlClient sends (PRELOGIN, LOGIN7,
// RPC sp_executesql, attention), handing every login and query on to MariaDB.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

// Answers every SQL Server Browser datagram on UDP 1434 with one fixed SQLEXPRESS record and
// accepts TDS on 1433, but, unlike SQL Server, it hands each login and sp_executesql query to
// MariaDB, so query text must be MySQL SQL and result columns come back only as bigint, float,
// datetime or nvarchar.
const int Port = 1433;
var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
var text = Encoding.ASCII.GetBytes($"ServerName;{Dns.GetHostName()};InstanceName;SQLEXPRESS;IsClustered;No;Version;15.0.2000.5;tcp;{Port};;");
var answer = new byte[] { 5, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
_ = Task.Run(async () =>
{
    while (true)
    {
        var request = await udp.ReceiveAsync();
        // Every datagram gets the same reply whatever it asks, while the real Browser answers by
        // request type and instance name.
        await udp.SendAsync(answer, request.RemoteEndPoint);
    }
});
var listener = new TcpListener(IPAddress.Loopback, Port);
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client.GetStream()).Run());
}

class Session(NetworkStream stream)
{
    MySqlConnection db;
    int packetSize = 4096;

    public void Run()
    {
        try
        {
            while (true)
            {
                // One message: packets of an 8-byte header and data, up to the one marked last.
                var body = new MemoryStream();
                var header = new byte[8];
                do
                {
                    stream.ReadExactly(header);
                    var data = new byte[(header[2] << 8 | header[3]) - 8];
                    stream.ReadExactly(data);
                    body.Write(data);
                } while ((header[1] & 1) == 0);
                var w = new BinaryWriter(new MemoryStream());
                // A message of any other type, such as a plain SQL batch, gets an empty reply
                // here, where SQL Server would run it.
                switch (header[0])
                {
                    case 0x12: // PRELOGIN: version 15.0, encryption NOT_SUP
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                        break;
                    case 0x10:
                        Login(body.ToArray(), w);
                        break;
                    case 0x03:
                        Execute(body.ToArray(), w);
                        break;
                    case 0x06: // attention
                        Done(w, 0x20, 0);
                        break;
                }
                Send(((MemoryStream)w.BaseStream).ToArray());
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            stream.Dispose();
            db?.Dispose();
        }
    }

    void Send(byte[] message)
    {
        int at = 0;
        do
        {
            int length = Math.Min(packetSize - 8, message.Length - at);
            at += length;
            stream.Write(new byte[] { 4, (byte)(at == message.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
            stream.Write(message, at - length, length);
        } while (at < message.Length);
    }

    void Login(byte[] b, BinaryWriter w)
    {
        // Offsets and lengths (in characters) of the user name, password and database.
        string Field(int at, bool password = false)
        {
            var s = b.AsSpan(BitConverter.ToUInt16(b, at), BitConverter.ToUInt16(b, at + 2) * 2).ToArray();
            for (int i = 0; password && i < s.Length; i++)
                s[i] = (byte)((s[i] ^ 0xA5) << 4 | (s[i] ^ 0xA5) >> 4);
            return Encoding.Unicode.GetString(s);
        }
        try
        {
            db = new MySqlConnection(new MySqlConnectionStringBuilder { Server = "localhost", UserID = Field(40), Password = Field(44, true), Database = Field(68) }.ConnectionString);
            db.Open();
        }
        catch (MySqlException e)
        {
            Error(w, e.Message, 18456, 14);
            return;
        }
        // The packet size the client asks for is taken as is, where SQL Server may settle on
        // another.
        packetSize = BitConverter.ToInt32(b, 8);
        Token(w, 0xE3, t => { t.Write((byte)4); Name(t, packetSize.ToString()); Name(t, "4096"); });
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); Name(t, "SqlExpress"); t.Write(new byte[] { 15, 0, 0, 0 }); });
        Done(w, 0, 0);
    }

    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    void Execute(byte[] b, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(b));
        r.ReadBytes(r.ReadInt32() - 4 + 6); // the headers, then procedure id 10 (sp_executesql) and option flags
        var cmd = new MySqlCommand { Connection = db };
        while (r.BaseStream.Position < b.Length)
        {
            // Each parameter as SqlClient sends a string: name, status, NVARCHAR, maximum length, collation, value.
            var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadBytes(9);
            var value = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16()));
            if (cmd.CommandText == "")
                cmd.CommandText = value;
            else if (name != "")
                cmd.Parameters.AddWithValue(name, value);
        }
        try
        {
            using var reader = cmd.ExecuteReader();
            var kinds = new TypeCode[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                kinds[i] = Type.GetTypeCode(reader.GetFieldType(i));
                if (kinds[i] >= TypeCode.SByte && kinds[i] <= TypeCode.UInt64)
                    kinds[i] = TypeCode.Int64;
                w.Write(0);
                w.Write((ushort)1); // nullable
                if (kinds[i] == TypeCode.DateTime)
                    w.Write(new byte[] { 0x6F, 8 });
                else if (kinds[i] == TypeCode.Int64)
                    w.Write(new byte[] { 0x26, 8 });
                else if (kinds[i] == TypeCode.Single || kinds[i] == TypeCode.Double)
                    w.Write(new byte[] { 0x6D, 8 });
                else
                {
                    kinds[i] = TypeCode.String;
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    w.Write(Collation);
                }
                Name(w, reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    var value = reader.GetValue(i);
                    if (value is DBNull)
                    {
                        if (kinds[i] == TypeCode.String)
                            w.Write((ushort)0xFFFF);
                        else
                            w.Write((byte)0);
                        continue;
                    }
                    if (kinds[i] != TypeCode.String)
                        w.Write((byte)8);
                    if (kinds[i] == TypeCode.DateTime)
                    {
                        // Days since 1900-01-01, then the time of day in 1/300 seconds.
                        var time = (DateTime)value;
                        w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                        w.Write((int)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                    else if (kinds[i] == TypeCode.Int64)
                        w.Write(Convert.ToInt64(value));
                    else if (kinds[i] == TypeCode.Double || kinds[i] == TypeCode.Single)
                        w.Write(Convert.ToDouble(value));
                    else
                    {
                        var s = Encoding.Unicode.GetBytes(Convert.ToString(value));
                        w.Write((ushort)s.Length);
                        w.Write(s);
                    }
                }
            }
            Done(w, 0x10, rows);
        }
        catch (MySqlException e)
        {
            Error(w, e.Message, e.Number, 16);
        }
    }

    static void Error(BinaryWriter w, string message, int number, byte level)
    {
        Token(w, 0xAA, t =>
        {
            t.Write(number);
            t.Write((byte)1);
            t.Write(level);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            Name(t, "SQLEXPRESS");
            Name(t, "");
            t.Write(0);
        });
        Done(w, 2, 0);
    }

    static void Done(BinaryWriter w, ushort status, long rows)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var t = new BinaryWriter(new MemoryStream());
        body(t);
        w.Write(token);
        w.Write((ushort)t.BaseStream.Length);
        w.Write(((MemoryStream)t.BaseStream).ToArray());
    }

    static void Name(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }
}
