// A stand-in for SQL Server, where none can be had: a small server that speaks just enough TDS on loopback for
// Microsoft.Data.SqlClient to log in and run the masking provider's queries, answered from a JSON data file.
// It is no SQL engine: it knows those queries by their text, and answers any other with an error.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StingrayDbMasking.Stubs;

public sealed record Principal(string Name, string Type, bool DbOwner = false, bool Unmask = false, bool Sysadmin = false, bool Control = false);
public sealed record Column(string Name, string Type, int MaxLength, bool Nullable = false, bool Computed = false, bool Encrypted = false,
    bool Filestream = false, bool ColumnSet = false, bool SchemaBound = false, string? Mask = null);
public sealed record Table(string Schema, string Name, List<Column> Columns, List<JsonElement[]> Rows);
public sealed record Server(int Major, int Edition, string Version, string Database, string User, string Login, List<Principal> Principals, List<Table> Tables);

public sealed class SqlServerStandIn(string dataFile)
{
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly Server _server = JsonSerializer.Deserialize<Server>(File.ReadAllText(dataFile), JsonSerializerOptions.Web)!;

    public static async Task Main(string[] args)
    {
        var port = new SqlServerStandIn(args[0]).Start(int.Parse(args[1]));
        Console.WriteLine($"Listening on 127.0.0.1,{port}");
        await Task.Delay(Timeout.Infinite);
    }

    /// <summary>Listens on 127.0.0.1 (port 0: any free port) and returns the port.</summary>
    public int Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        try
        {
            while (true)
            {
                var (type, message) = Read(stream);
                using var body = new MemoryStream();
                var w = new BinaryWriter(body);
                if (type == 0x12) w.Write([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02]); // VERSION, ENCRYPTION not supported
                else if (type == 0x10) Login(w);
                else if (type == 0x01) Answer(w, Encoding.Unicode.GetString(message.AsSpan(BitConverter.ToInt32(message))), []);
                else Rpc(w, message);
                var length = (int)body.Length + 8;
                stream.Write([0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0]);
                stream.Write(body.ToArray());
            }
        }
        catch (IOException) { }
    }

    /// <summary>One message: the packets' bodies up to the one that has the last-packet bit.</summary>
    private static (byte Type, byte[] Message) Read(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (header[0], message.ToArray());
    }

    /// <summary>
    /// Accepts any login name and password without reading the login message, unlike SQL Server,
    /// which checks the credentials and rejects a wrong password.
    /// </summary>
    private void Login(BinaryWriter w)
    {
        const string name = "SqlServerStandIn";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + 2 * name.Length));
        w.Write([1, 0x74, 0, 0, 4]);
        BVarChar(w, name);
        w.Write([16, 0, 0, 0]);
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + 2 * _server.Database.Length));
        w.Write((byte)1);
        BVarChar(w, _server.Database);
        BVarChar(w, "");
        w.Write([0xE3, 8, 0, 7, 5, .. Collation, 0]);
        Done(w, 0, 0);
    }

    /// <summary>sp_executesql: the statement, the parameter list, then the named parameters.</summary>
    private void Rpc(BinaryWriter w, byte[] message)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.ReadBytes(r.ReadInt32() + 2); // the rest of ALL_HEADERS, 0xFFFF, proc id, option flags
        var values = new List<(string Name, object? Value)>();
        while (r.BaseStream.Position < message.Length)
        {
            var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            // Parameters of any type but the two read here end the connection, while SQL Server
            // accepts every parameter type.
            switch (r.ReadByte())
            {
                case 0xE7:
                    r.ReadBytes(7);
                    var length = r.ReadUInt16();
                    values.Add((name, length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length))));
                    break;
                case 0x26:
                    r.ReadByte();
                    values.Add((name, r.ReadByte() switch { 0 => null, 4 => r.ReadInt32(), _ => r.ReadInt64() }));
                    break;
                default: throw new IOException("parameter type not supported");
            }
        }
        Answer(w, (string)values[0].Value!, values.Skip(2).ToDictionary(v => v.Name, v => v.Value));
    }

    private void Answer(BinaryWriter w, string sql, Dictionary<string, object?> parameters)
    {
        Principal? Find(object? name) => _server.Principals.Find(p => string.Equals(p.Name, name as string, StringComparison.OrdinalIgnoreCase));
        var me = Find(_server.User)!;
        if (sql.Contains("SERVERPROPERTY"))
            Result(w, "iin", [[_server.Major, _server.Edition, _server.Version]]);
        else if (sql.Contains("FROM sys.tables"))
            Result(w, "nnnnibibbbbnb", from t in _server.Tables from c in t.Columns
                select new object?[] { t.Schema, t.Name, c.Name, c.Type, c.MaxLength, c.Nullable, t.Columns.IndexOf(c) + 1,
                    c.Computed, c.Encrypted, c.Filestream, c.ColumnSet, c.Mask, c.SchemaBound });
        else if (sql.Contains("FROM sys.database_principals"))
            Result(w, "nnbb", _server.Principals.OrderBy(p => p.Name).Select(p => new object?[] { p.Name, p.Type, p.DbOwner, p.Unmask }));
        else if (sql.Contains("USER_NAME()"))
            Result(w, "nniiii", [[me.Name, _server.Login, me.Sysadmin, me.DbOwner, me.Control, me.Unmask]]);
        else if (Regex.Match(sql, @"SELECT TOP \(@rows\) \* FROM \[(.+?)\]\.\[(.+?)\];") is { Success: true } m)
        {
            var user = sql.StartsWith("EXECUTE AS USER = @user") ? Find(parameters["@user"]) : me;
            var table = _server.Tables.Find(t => t.Schema == m.Groups[1].Value.Replace("]]", "]") && t.Name == m.Groups[2].Value.Replace("]]", "]"));
            if (user is null || table is null)
            {
                Error(w, user is null ? $"The principal \"{parameters["@user"]}\" does not exist." : $"Invalid object name '{m.Groups[1]}.{m.Groups[2]}'.");
                return;
            }
            // Only int and bit columns keep their type; every other one is sent as NVARCHAR text,
            // where SQL Server returns each column in its own type.
            var kinds = string.Concat(table.Columns.Select(c => c.Type is "int" ? 'i' : c.Type is "bit" ? 'b' : 'n'));
            // Only the data file's UNMASK and db_owner flags unmask data, where SQL Server also
            // shows real data to sysadmin and CONTROL holders and can honour UNMASK granted on one
            // table.
            var masked = !user.Unmask && !user.DbOwner;
            Result(w, kinds, table.Rows.Take(Convert.ToInt32(parameters["@rows"])).Select(row => row.Select((e, i) =>
                e.ValueKind == JsonValueKind.Null ? null : masked && table.Columns[i].Mask is not null ? (kinds[i] == 'i' ? 0 : "xxxx")
                : kinds[i] == 'i' ? e.GetInt32() : kinds[i] == 'b' ? e.GetBoolean() : (object)e.ToString()).ToArray()),
                table.Columns.Select(c => c.Name).ToList());
        }
        else Error(w, $"The stand-in does not answer: {sql}");
    }

    /// <summary>COLMETADATA, a ROW a row and DONE; kinds holds a letter a column: n NVARCHAR, i INTN, b BITN.</summary>
    private static void Result(BinaryWriter w, string kinds, IEnumerable<object?[]> rows, List<string>? names = null)
    {
        w.Write((byte)0x81);
        w.Write((ushort)kinds.Length);
        for (var i = 0; i < kinds.Length; i++)
        {
            w.Write(0);
            w.Write((ushort)1); // nullable
            if (kinds[i] == 'n') w.Write([0xE7, 0x40, 0x1F, .. Collation]);
            else w.Write(kinds[i] == 'i' ? [0x26, 4] : [0x68, 1]);
            BVarChar(w, names?[i] ?? "");
        }
        var count = 0L;
        foreach (var row in rows)
        {
            count++;
            w.Write((byte)0xD1);
            for (var i = 0; i < kinds.Length; i++)
            {
                if (kinds[i] == 'n')
                {
                    var text = row[i] is null ? null : Encoding.Unicode.GetBytes(row[i]!.ToString()!);
                    w.Write((ushort)(text?.Length ?? 0xFFFF));
                    w.Write(text ?? []);
                }
                else if (row[i] is null) w.Write((byte)0);
                else if (kinds[i] == 'i') { w.Write((byte)4); w.Write(Convert.ToInt32(row[i])); }
                else { w.Write((byte)1); w.Write(Convert.ToBoolean(row[i])); }
            }
        }
        Done(w, 0x10, count);
    }

    /// <summary>ERROR 50000, class 16, then DONE with the error bit: the client throws a SqlException.</summary>
    private static void Error(BinaryWriter w, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + 2 * message.Length));
        w.Write(50000);
        w.Write([1, 16]);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write([0, 0, 0, 0, 0, 0]);
        Done(w, 0x02, 0);
    }

    private static void Done(BinaryWriter w, ushort status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
