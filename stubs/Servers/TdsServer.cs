// Stand-in for SQL Server, which can't be had here: speaks enough TDS 7.4 for System.Data.SqlClient
// (PRELOGIN without encryption, LOGIN7, SQL batches and sp_executesql RPC requests) and hands each
// statement on to SQLite, one file <database>.db per database in the data folder. A file
// <database>.sql in the data folder seeds a database when its file is first created.
// SQL Server's catalog sys.triggers is the table sys_triggers (name, is_disabled) of each database,
// and ALTER TABLE ... ENABLE TRIGGER [name] clears that row's is_disabled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Servers
{
    public static class TdsServer
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        public static TcpListener Start(int port, string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, dataFolder));
                }
            });
            return listener;
        }

        private static void Serve(TcpClient client, string dataFolder)
        {
            SqliteConnection db = null;
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (Read(stream, out var type, out var payload))
                    {
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply, Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12:
                                WritePrelogin(w);
                                break;
                            // Any LOGIN7 succeeds without checking user name or password, and a
                            // database with no .db file yet gets one, whereas SQL Server refuses a
                            // wrong login or a database that does not exist.
                            case 0x10:
                                var database = Login(payload);
                                db = Open(dataFolder, database);
                                WriteLoginAck(w, database);
                                break;
                            case 0x01:
                                Execute(db, Encoding.Unicode.GetString(payload.AsSpan(AllHeadersLength(payload))), new List<SqliteParameter>(), w);
                                break;
                            case 0x03:
                                var (sql, parameters) = ReadRpc(payload);
                                Execute(db, sql, parameters, w);
                                break;
                            // Any other packet type, such as an attention or a transaction-manager
                            // request from SqlTransaction, gets only a DONE token; no transaction
                            // is begun, committed or rolled back as SQL Server would.
                            default:
                                WriteDone(w, 0x20, 0);
                                break;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    db?.Dispose();
                }
            }
        }

        private static bool Read(Stream stream, out byte type, out byte[] payload)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header, 8))
                {
                    payload = null;
                    return false;
                }
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                ReadExactly(stream, body, body.Length);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            payload = message.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte packetId = 1;
            // The packet size stays 4096 whatever size the client asked for at login, where SQL
            // Server grants the requested one; a 10000-byte reply goes as 4088, 4088 and 1824 data
            // bytes.
            for (var offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, data.Length - offset);
                var last = offset + length >= data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, packetId++, 0 });
                stream.Write(data, offset, length);
                if (last)
                    break;
            }
        }

        private static void WritePrelogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
            byte[][] options = { new byte[] { 16, 0, 0x10, 0x00, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                w.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)(options[i].Length >> 8), (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var option in options)
                w.Write(option);
        }

        private static string Login(byte[] payload)
        {
            var offset = BitConverter.ToUInt16(payload, 68);
            var length = BitConverter.ToUInt16(payload, 70);
            return Encoding.Unicode.GetString(payload, offset, length * 2);
        }

        private static SqliteConnection Open(string dataFolder, string database)
        {
            var file = Path.Combine(dataFolder, database.ToLowerInvariant());
            var seed = File.Exists(file + ".db") ? null : file + ".sql";
            var db = new SqliteConnection($"Data Source={file}.db");
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS sys_triggers (name NVARCHAR(128), is_disabled BIT);";
            if (File.Exists(seed))
                command.CommandText += File.ReadAllText(seed);
            command.ExecuteNonQuery();
            return db;
        }

        private static void WriteLoginAck(BinaryWriter w, string database)
        {
            WriteEnvChange(w, 1, database);
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + Collation.Length + 1));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            WriteEnvChange(w, 4, PacketSize.ToString());
            const string server = "Microsoft SQL Server";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + server.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, server);
            w.Write(new byte[] { 16, 0, 0x10, 0x00 });
            WriteDone(w, 0, 0);
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, string value)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + value.Length * 2 + 1));
            w.Write(type);
            WriteBVarChar(w, value);
            w.Write((byte)0);
        }

        private static void WriteBVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        private static void WriteDone(BinaryWriter w, ushort status, long rows, ushort command = 0)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        private static int AllHeadersLength(byte[] payload) => BitConverter.ToInt32(payload, 0);

        /// <summary>An sp_executesql request: the statement, its parameter list, then the parameters.</summary>
        private static (string, List<SqliteParameter>) ReadRpc(byte[] payload)
        {
            var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
            r.BaseStream.Position = AllHeadersLength(payload);
            // Only sp_executesql is accepted; any other RPC, such as a stored procedure that
            // SqlClient calls by name, is refused here, whereas SQL Server runs it.
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
                throw new NotSupportedException("Only sp_executesql is supported.");
            r.ReadUInt16();
            var values = new List<SqliteParameter>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new SqliteParameter(name, ReadValue(r) ?? DBNull.Value));
            }
            return ((string)values[0].Value, values.GetRange(2, values.Count - 2));
        }

        private static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0xE7:
                case 0xEF:
                    var maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        var length = r.ReadUInt16();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue)
                        return null;
                    var text = new MemoryStream();
                    for (var chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
                        text.Write(r.ReadBytes(chunk));
                    return Encoding.Unicode.GetString(text.ToArray());
                case 0x26:
                case 0x68:
                case 0x6F:
                    r.ReadByte();
                    var bytes = r.ReadBytes(r.ReadByte());
                    if (bytes.Length == 0)
                        return null;
                    if (type == 0x6F)
                        return BaseDate.AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    return bytes.Length == 8 ? BitConverter.ToInt64(bytes) : bytes.Length == 4 ? BitConverter.ToInt32(bytes) : bytes[0];
                default:
                    throw new NotSupportedException($"TDS type 0x{type:X2} is not supported.");
            }
        }

        private static void Execute(SqliteConnection db, string sql, List<SqliteParameter> parameters, BinaryWriter w)
        {
            // Apart from these two rewrites the T-SQL goes to SQLite unchanged, so syntax SQLite
            // lacks, such as SELECT TOP or GETDATE(), fails here though SQL Server runs it.
            sql = Regex.Replace(sql, @"\bsys\.triggers\b", "sys_triggers", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"ALTER\s+TABLE\s+\S+\s+ENABLE\s+TRIGGER\s+\[?(\w+)\]?", "UPDATE sys_triggers SET is_disabled = 0 WHERE name = '$1'", RegexOptions.IgnoreCase);
            try
            {
                using var command = db.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddRange(parameters);
                using var reader = command.ExecuteReader();
                if (reader.FieldCount == 0)
                {
                    WriteDone(w, 0x10, Math.Max(reader.RecordsAffected, 0), 0xC3);
                    return;
                }

                var result = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                var types = new char[reader.FieldCount];
                result.Write((byte)0x81);
                result.Write((ushort)reader.FieldCount);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var declared = reader.GetDataTypeName(i).ToUpperInvariant();
                    // Only bit, bigint, int and datetime columns keep a TDS type of their own; any
                    // other, such as decimal or float, goes out as nvarchar(max) text, where SQL
                    // Server would send its real type.
                    types[i] = declared.Contains("BIT") ? 'b' : declared.Contains("BIGINT") ? 'l' : declared.Contains("INT") ? 'i' : declared.Contains("DATE") ? 'd' : 's';
                    result.Write(0);
                    result.Write((ushort)1);
                    switch (types[i])
                    {
                        case 'b': result.Write(new byte[] { 0x68, 1 }); break;
                        case 'l': result.Write(new byte[] { 0x26, 8 }); break;
                        case 'i': result.Write(new byte[] { 0x26, 4 }); break;
                        case 'd': result.Write(new byte[] { 0x6F, 8 }); break;
                        default: result.Write((byte)0xE7); result.Write((ushort)0xFFFF); result.Write(Collation); break;
                    }
                    WriteBVarChar(result, reader.GetName(i));
                }

                long rows = 0;
                // Only the first result set is sent, while SQL Server returns one for each SELECT
                // in a batch.
                for (; reader.Read(); rows++)
                {
                    result.Write((byte)0xD1);
                    for (var i = 0; i < reader.FieldCount; i++)
                        WriteColumn(result, types[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
                }
                WriteDone(result, 0x10, rows, 0xC1);
                w.Write(((MemoryStream)result.BaseStream).ToArray());
            }
            catch (Exception e) when (e is SqliteException || e is NotSupportedException || e is FormatException)
            {
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + e.Message.Length * 2 + 1 + 1 + 4));
                // Every error goes out as number 50000, state 1, class 16 with SQLite's message,
                // so SqlException.Number is always 50000, unlike SQL Server, which sends each
                // error's own number, such as 2627 for a duplicate key.
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write(1);
                WriteDone(w, 0x02, 0);
            }
        }

        private static void WriteColumn(BinaryWriter w, char type, object value)
        {
            switch (type)
            {
                case 'b':
                    w.Write((byte)(value == null ? 0 : 1));
                    if (value != null)
                        w.Write(Convert.ToBoolean(value));
                    break;
                case 'l':
                case 'i':
                    w.Write((byte)(value == null ? 0 : type == 'l' ? 8 : 4));
                    if (value != null && type == 'l')
                        w.Write(Convert.ToInt64(value));
                    else if (value != null)
                        w.Write(Convert.ToInt32(value));
                    break;
                case 'd':
                    w.Write((byte)(value == null ? 0 : 8));
                    if (value != null)
                    {
                        var date = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        w.Write((date.Date - BaseDate).Days);
                        w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 3 / 10));
                    }
                    break;
                default:
                    if (value == null)
                    {
                        w.Write(ulong.MaxValue);
                        break;
                    }
                    var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0)
                    {
                        w.Write(bytes.Length);
                        w.Write(bytes);
                    }
                    w.Write(0);
                    break;
            }
        }
    }
}
