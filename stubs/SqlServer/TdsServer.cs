/*
 * SQL Server replacement: a small TDS 7.4 server on 127.0.0.1, as far as Microsoft.Data.SqlClient
 * needs it with Encrypt=False (PRELOGIN without encryption, LOGIN7 for any SQL login, SQL_BATCH and
 * RPC sp_executesql). Statements run on one in-memory SQLite database seeded from scripts; the T-SQL
 * that the content queries use is translated first. Written from the MS-TDS protocol documentation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public sealed class TdsServer : IDisposable
    {
        private const byte TypeBatch = 0x01, TypeLogin = 0x10, TypeRpc = 0x03, TypeAttention = 0x06, TypePreLogin = 0x12;
        private const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const int DefaultPacketSize = 4096;
        private const ushort ProcIdExecuteSql = 10;

        // Latin1_General_CI_AS, sent as the server's default collation and with every nvarchar column.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly Regex ForXmlPath = new Regex(@"\(SELECT\s*\((.+?)\)\s+FROM\s+(.+?)\s+FOR\s+XML\s+PATH\(''\)\)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex OffsetFetch = new Regex(@"OFFSET\s+(\S+)\s+ROWS\s+FETCH\s+(?:NEXT|FIRST)\s+(\S+)\s+ROWS\s+ONLY",
            RegexOptions.IgnoreCase);

        private enum ColumnKind { Guid, Bit, Int, BigInt, Float, NVarChar }

        private readonly SqliteConnection _database;
        private readonly TcpListener _listener;
        private readonly object _databaseLock = new object();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Seeds the database from the given SQLite scripts; port 0 picks a free port on Start.
        /// </summary>
        public TdsServer(int port, params string[] scripts)
        {
            _database = new SqliteConnection("Data Source=:memory:");
            _database.Open();
            _database.CreateFunction<string, long, long, string, string>("STUFF", Stuff, true);

            foreach (var script in scripts)
            {
                using (var command = _database.CreateCommand())
                {
                    command.CommandText = script;
                    command.ExecuteNonQuery();
                }
            }

            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            _ = AcceptAsync();
        }

        public void Dispose()
        {
            _listener.Stop();
            _database.Dispose();
        }

        /// <summary>
        /// T-SQL's STUFF: deletes length characters from start (1-based) and inserts the replacement;
        /// null when start lies outside the text.
        /// </summary>
        private static string Stuff(string text, long start, long length, string replacement)
        {
            if (text == null || start < 1 || start > text.Length) return null;

            var index = (int)start - 1;
            return text.Remove(index, (int)Math.Min(length, text.Length - index)).Insert(index, replacement ?? string.Empty);
        }

        /// <summary>
        /// Rewrites FOR XML PATH('') string aggregation as group_concat, with + as ||, and
        /// OFFSET/FETCH as LIMIT/OFFSET.
        /// </summary>
        internal static string Translate(string sql)
        {
            sql = ForXmlPath.Replace(sql, m =>
                $"(SELECT group_concat({m.Groups[1].Value.Replace(" + ", " || ")}, '') FROM {m.Groups[2].Value})");
            return OffsetFetch.Replace(sql, "LIMIT $2 OFFSET $1");
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }

                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var packetSize = DefaultPacketSize;

                try
                {
                    while (true)
                    {
                        var (type, payload) = await ReadMessageAsync(stream);
                        byte[] reply;

                        switch (type)
                        {
                            case TypePreLogin:
                                reply = PreLoginReply();
                                break;
                            // Any login succeeds here: the user name and password in the LOGIN7
                            // payload are never read. SQL Server checks them and answers a bad
                            // login with an error.
                            case TypeLogin:
                                var requestedPacketSize = BitConverter.ToInt32(payload, 8);
                                await WriteMessageAsync(stream, LoginReply(requestedPacketSize), packetSize);
                                packetSize = requestedPacketSize;
                                continue;
                            case TypeBatch:
                                reply = Execute(Encoding.Unicode.GetString(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)),
                                    new Dictionary<string, object>(), false);
                                break;
                            case TypeRpc:
                                reply = ExecuteRpc(payload);
                                break;
                            case TypeAttention:
                                reply = Done(TokenDone, DoneAttention, 0, 0);
                                break;
                            // Other message types get an error reply here, including transaction
                            // manager requests, which SQL Server serves.
                            default:
                                reply = ErrorReply(TokenDone, $"Unsupported TDS message type 0x{type:X2}");
                                break;
                        }

                        await WriteMessageAsync(stream, reply, packetSize);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException || ex is ObjectDisposedException)
                {
                    // The client closed the connection.
                }
            }
        }

        /// <summary>
        /// Reads packets up to the one flagged end of message; the reset-connection flags that
        /// pooled connections set need nothing here.
        /// </summary>
        private static async Task<(byte, byte[])> ReadMessageAsync(Stream stream)
        {
            var payload = new MemoryStream();
            var header = new byte[8];

            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[(header[2] << 8 | header[3]) - header.Length];
                await stream.ReadExactlyAsync(body);
                payload.Write(body);

                if ((header[1] & 0x01) != 0) return (header[0], payload.ToArray());
            }
        }

        private static async Task WriteMessageAsync(Stream stream, byte[] message, int packetSize)
        {
            var chunkSize = packetSize - 8;
            var packetId = 1;

            for (var offset = 0; offset < message.Length || offset == 0; offset += chunkSize, packetId++)
            {
                var length = Math.Min(chunkSize, message.Length - offset);
                var last = offset + length >= message.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = (byte)packetId;
                Buffer.BlockCopy(message, offset, packet, 8, length);
                await stream.WriteAsync(packet);

                if (last) break;
            }

            await stream.FlushAsync();
        }

        private static byte[] PreLoginReply()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, then their data.
            var lengths = new[] { 6, 1, 1, 4, 1 };
            var reply = new MemoryStream();
            var offset = lengths.Length * 5 + 1;

            for (var option = 0; option < lengths.Length; option++)
            {
                reply.Write(new[] { (byte)option, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)lengths[option] });
                offset += lengths[option];
            }

            reply.WriteByte(0xFF);
            reply.Write(new byte[] { 16, 0, 0x03, 0xE8, 0, 0, 0x02, 0, 0, 0, 0, 0, 0 });
            return reply.ToArray();
        }

        private static byte[] LoginReply(int packetSize)
        {
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);

            // The database named in the ENVCHANGE is always master, whatever catalog the login
            // asked for. SQL Server switches to the requested database instead.
            WriteToken(writer, 0xE3, w => { w.Write((byte)1); WriteBVarChar(w, "master"); WriteBVarChar(w, "master"); });
            WriteToken(writer, 0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
            WriteToken(writer, 0xE3, w =>
            {
                w.Write((byte)4);
                WriteBVarChar(w, packetSize.ToString(CultureInfo.InvariantCulture));
                WriteBVarChar(w, DefaultPacketSize.ToString(CultureInfo.InvariantCulture));
            });
            WriteToken(writer, 0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(w, "SQL Server replacement");
                w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            });
            writer.Write(Done(TokenDone, 0, 0, 0));
            return reply.ToArray();
        }

        private static int HeadersLength(byte[] payload) => BitConverter.ToInt32(payload, 0);

        /// <summary>
        /// Reads an sp_executesql call: the statement, the parameter declarations (not needed, since
        /// each value carries its type) and the parameter values.
        /// </summary>
        private byte[] ExecuteRpc(byte[] payload)
        {
            var reader = new BinaryReader(new MemoryStream(payload));
            reader.BaseStream.Position = HeadersLength(payload);

            var nameLength = reader.ReadUInt16();
            var isExecuteSql = nameLength == 0xFFFF
                ? reader.ReadUInt16() == ProcIdExecuteSql
                : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2)).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);

            if (!isExecuteSql) return ErrorReply(TokenDoneProc, "Only sp_executesql is supported");

            reader.ReadUInt16();
            var values = new List<(string Name, object Value)>();

            while (reader.BaseStream.Position < payload.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                // The status flags are read and dropped, so output parameters never get a
                // RETURNVALUE token. SQL Server sends their values back after the call.
                reader.ReadByte();
                values.Add((name, ReadParameterValue(reader)));
            }

            var parameters = values.Skip(2).ToDictionary(p => p.Name, p => p.Value);
            return Execute((string)values[0].Value, parameters, true);
        }

        private static object ReadParameterValue(BinaryReader reader)
        {
            var type = reader.ReadByte();

            switch (type)
            {
                case 0x26: // INTN
                case 0x24: // GUID
                case 0x68: // BITN
                case 0x6D: // FLTN
                    reader.ReadByte();
                    var bytes = reader.ReadBytes(reader.ReadByte());
                    if (bytes.Length == 0) return null;
                    if (type == 0x24) return new Guid(bytes).ToString();
                    if (type == 0x6D) return bytes.Length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes);
                    var number = 0L;
                    for (var i = bytes.Length - 1; i >= 0; i--) number = number << 8 | bytes[i];
                    return bytes.Length == 4 ? (int)number : bytes.Length == 2 ? (short)number : number;
                case 0xE7: // NVARCHAR
                    var maxLength = reader.ReadUInt16();
                    reader.ReadBytes(Collation.Length);
                    var text = maxLength == 0xFFFF ? ReadPlp(reader) : ReadShortText(reader);
                    return text == null ? null : Encoding.Unicode.GetString(text);
                // SQL Server accepts any TDS type as a parameter. Here only these five are read,
                // and any other type throws.
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
            }
        }

        private static byte[] ReadShortText(BinaryReader reader)
        {
            var length = reader.ReadUInt16();
            return length == 0xFFFF ? null : reader.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue) return null;

            var data = new MemoryStream();
            for (var chunk = reader.ReadUInt32(); chunk > 0; chunk = reader.ReadUInt32())
            {
                data.Write(reader.ReadBytes((int)chunk));
            }

            return data.ToArray();
        }

        /// <summary>
        /// Runs the statements and answers with a COLMETADATA, ROW and DONE sequence for each result
        /// set, or with an ERROR token when a statement fails.
        /// </summary>
        private byte[] Execute(string sql, Dictionary<string, object> parameters, bool inProcedure)
        {
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            var finalToken = inProcedure ? TokenDoneProc : TokenDone;

            // All connections share the one SQLite database, and this lock runs one statement at a
            // time, unlike SQL Server's concurrent sessions. A change made on one connection is
            // seen by every other at once.
            lock (_databaseLock)
            {
                try
                {
                    using (var command = _database.CreateCommand())
                    {
                        // Text compared with = follows SQLite's default binary collation, so the
                        // comparison is case-sensitive, even though every column is announced with
                        // a case-insensitive collation.
                        command.CommandText = Translate(sql);
                        foreach (var parameter in parameters)
                        {
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                        }

                        using (var dataReader = command.ExecuteReader())
                        {
                            do
                            {
                                if (dataReader.FieldCount > 0) WriteResultSet(writer, dataReader, inProcedure);
                            }
                            while (dataReader.NextResult());

                            var affected = dataReader.RecordsAffected;
                            if (inProcedure)
                            {
                                writer.Write(Done(TokenDoneInProc, affected >= 0 ? DoneCount : (ushort)0, 0, Math.Max(affected, 0)));
                                writer.Write((byte)0x79);
                                writer.Write(0);
                                writer.Write(Done(TokenDoneProc, 0, 0, 0));
                            }
                            else
                            {
                                writer.Write(Done(TokenDone, affected >= 0 ? DoneCount : (ushort)0, 0, Math.Max(affected, 0)));
                            }
                        }
                    }
                }
                catch (SqliteException ex)
                {
                    return ErrorReply(finalToken, ex.Message);
                }
            }

            return reply.ToArray();
        }

        private static void WriteResultSet(BinaryWriter writer, SqliteDataReader dataReader, bool inProcedure)
        {
            var count = dataReader.FieldCount;
            var rows = new List<object[]>();
            var typeNames = new string[count];

            while (dataReader.Read())
            {
                if (rows.Count == 0)
                {
                    for (var i = 0; i < count; i++) typeNames[i] = dataReader.GetDataTypeName(i);
                }

                var values = new object[count];
                dataReader.GetValues(values);
                rows.Add(values);
            }

            // Types come from SQLite's declared types or the first row's values. So a result set
            // without rows reports every column as nvarchar, and DATETIME columns arrive as text.
            // SQL Server sends each column's own type in every case.
            var kinds = typeNames.Select(ToColumnKind).ToArray();

            writer.Write((byte)0x81);
            writer.Write((ushort)count);
            for (var i = 0; i < count; i++)
            {
                writer.Write(0u);
                writer.Write((ushort)0x0001);
                WriteTypeInfo(writer, kinds[i]);
                WriteBVarChar(writer, dataReader.GetName(i));
            }

            foreach (var row in rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < count; i++) WriteValue(writer, kinds[i], row[i] is DBNull ? null : row[i]);
            }

            writer.Write(Done(inProcedure ? TokenDoneInProc : TokenDone, DoneMore | DoneCount, 0xC1, rows.Count));
        }

        /// <summary>
        /// Takes the declared column type; a column without one (an expression) gets the SQLite
        /// storage class of its first row's value.
        /// </summary>
        private static ColumnKind ToColumnKind(string typeName)
        {
            var name = (typeName ?? string.Empty).ToUpperInvariant();

            if (name.Contains("UNIQUEIDENTIFIER")) return ColumnKind.Guid;
            if (name.Contains("BIT")) return ColumnKind.Bit;
            if (name.Contains("BIGINT") || name == "INTEGER") return ColumnKind.BigInt;
            if (name.Contains("INT")) return ColumnKind.Int;
            if (name.Contains("REAL") || name.Contains("FLOAT") || name.Contains("DOUBLE")) return ColumnKind.Float;
            return ColumnKind.NVarChar;
        }

        private static void WriteTypeInfo(BinaryWriter writer, ColumnKind kind)
        {
            switch (kind)
            {
                case ColumnKind.Guid:
                    writer.Write(new byte[] { 0x24, 16 });
                    break;
                case ColumnKind.Bit:
                    writer.Write(new byte[] { 0x68, 1 });
                    break;
                case ColumnKind.Int:
                    writer.Write(new byte[] { 0x26, 4 });
                    break;
                case ColumnKind.BigInt:
                    writer.Write(new byte[] { 0x26, 8 });
                    break;
                case ColumnKind.Float:
                    writer.Write(new byte[] { 0x6D, 8 });
                    break;
                default:
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)0xFFFF);
                    writer.Write(Collation);
                    break;
            }
        }

        private static void WriteValue(BinaryWriter writer, ColumnKind kind, object value)
        {
            if (kind == ColumnKind.NVarChar)
            {
                if (value == null)
                {
                    writer.Write(ulong.MaxValue);
                    return;
                }

                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                writer.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    writer.Write((uint)text.Length);
                    writer.Write(text);
                }
                writer.Write(0u);
                return;
            }

            if (value == null)
            {
                writer.Write((byte)0);
                return;
            }

            switch (kind)
            {
                case ColumnKind.Guid:
                    writer.Write((byte)16);
                    writer.Write(Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)).ToByteArray());
                    break;
                case ColumnKind.Bit:
                    writer.Write((byte)1);
                    writer.Write((byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0));
                    break;
                case ColumnKind.Int:
                    writer.Write((byte)4);
                    writer.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    break;
                case ColumnKind.BigInt:
                    writer.Write((byte)8);
                    writer.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                default:
                    writer.Write((byte)8);
                    writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        private static byte[] ErrorReply(byte doneToken, string message)
        {
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);

            // Every failure gets the same fixed error number, state and severity, with SQLite's
            // message. SQL Server reports the number and text of the specific error.
            WriteToken(writer, 0xAA, w =>
            {
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarChar(w, "SQL Server replacement");
                WriteBVarChar(w, string.Empty);
                w.Write(1);
            });
            writer.Write(Done(doneToken, DoneError, 0, 0));
            return reply.ToArray();
        }

        private static byte[] Done(byte token, ushort status, ushort command, long rowCount)
        {
            var done = new byte[13];
            done[0] = token;
            BitConverter.TryWriteBytes(done.AsSpan(1), status);
            BitConverter.TryWriteBytes(done.AsSpan(3), command);
            BitConverter.TryWriteBytes(done.AsSpan(5), rowCount);
            return done;
        }

        private static void WriteToken(BinaryWriter writer, byte token, Action<BinaryWriter> writeBody)
        {
            var body = new MemoryStream();
            writeBody(new BinaryWriter(body));
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
