// Stand-in for the site's SQL Server, which cannot be had here. It speaks enough TDS 7.4 on
// 127.0.0.1 for System.Data.SqlClient (pre-login without encryption, login, SQL batches, RPC
// calls for stored procedures and for parameterised text) and runs each statement on an
// in-memory SQLite database, rewriting only the T-SQL forms that the providers and the schema use.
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

namespace Zalnevel.StandIns
{
    public class SqlServerStandIn : IDisposable
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly SqliteConnection database = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, Procedure> procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        private readonly TcpListener listener;

        public int Port { get; }

        /// <summary>
        /// Runs the T-SQL scripts, batch by batch at each GO, then listens on 127.0.0.1 at port
        /// (0 picks a free one).
        /// </summary>
        public SqlServerStandIn(int port, params string[] scriptPaths)
        {
            database.Open();
            Run("CREATE TABLE ExtendedProperties (name NVARCHAR(128) PRIMARY KEY, value NVARCHAR(4000))", new Dictionary<string, object>(), new TdsWriter());
            foreach (var path in scriptPaths)
            {
                foreach (var batch in Regex.Split(File.ReadAllText(path), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length > 0)
                    {
                        Run(batch, new Dictionary<string, object>(), new TdsWriter());
                    }
                }
            }

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var response = new TdsWriter();
                        if (type == 0x12)
                        {
                            // PRELOGIN: version 15.0, encryption not supported.
                            response.Bytes(0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF);
                            response.Bytes(0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02);
                        }
                        else if (type == 0x10)
                        {
                            // This stub accepts any login without reading the user name or
                            // password, and it always reports database master. SQL Server, unlike
                            // this stub, checks the credentials and switches to the requested
                            // database.
                            Login(response);
                        }
                        else if (type == 0x06)
                        {
                            response.Done(0x20, 0);
                        }
                        else
                        {
                            Request(type, new BinaryReader(new MemoryStream(message), Encoding.Unicode), response);
                        }

                        Send(stream, response.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                {
                    return null;
                }

                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length))
                {
                    return null;
                }

                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        private static void Login(TdsWriter response)
        {
            response.EnvChange(1, w => { w.BVarChar("Zalnevel"); w.BVarChar("master"); });
            response.EnvChange(7, w => { w.Byte(5); w.Bytes(Collation); w.Byte(0); });
            response.EnvChange(4, w => { w.BVarChar(PacketSize.ToString()); w.BVarChar(PacketSize.ToString()); });
            response.Token(0xAD, w =>
            {
                w.Byte(1);
                w.Bytes(0x74, 0x00, 0x00, 0x04);
                w.BVarChar("Zalnevel SQL stand-in");
                w.Bytes(15, 0, 0, 0);
            });
            response.Done(0, 0);
        }

        private void Request(byte type, BinaryReader reader, TdsWriter response)
        {
            // Both kinds of request begin with ALL_HEADERS, which the stand-in does not need.
            reader.BaseStream.Position = reader.ReadInt32();
            try
            {
                if (type == 0x01)
                {
                    var text = new string(reader.ReadChars((int)(reader.BaseStream.Length - reader.BaseStream.Position) / 2));
                    Run(text, new Dictionary<string, object>(), response);
                    return;
                }

                int nameLength = reader.ReadUInt16();
                // Of the numbered system procedures, this stub knows only sp_executesql. Any other
                // id becomes "?" and fails as an unknown procedure, whereas SQL Server runs
                // sp_prepare, sp_execute and the rest.
                string name = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(reader.ReadChars(nameLength));
                reader.ReadUInt16();
                var names = new List<string>();
                var values = new List<object>();
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string parameterName = new string(reader.ReadChars(reader.ReadByte())).TrimStart('@').ToLowerInvariant();
                    // This stub skips the status flags, so output parameters are read as plain
                    // inputs and nothing is sent back. SQL Server, unlike this stub, returns
                    // output values after the call.
                    reader.ReadByte();
                    names.Add(parameterName);
                    values.Add(ReadValue(reader));
                }

                // sp_executesql's first two values are the statement and its declarations.
                bool executeSql = name == "sp_executesql";
                var parameters = new Dictionary<string, object>();
                for (int i = executeSql ? 2 : 0; i < names.Count; i++)
                {
                    parameters[names[i]] = values[i];
                }

                if (executeSql)
                {
                    Run((string)values[0], parameters, response);
                    return;
                }

                Call(Regex.Replace(name, @"^(\[?dbo\]?\.)|[\[\]]", ""), parameters, response);
            }
            catch (Exception ex) when (ex is SqlError || ex is SqliteException)
            {
                var error = ex as SqlError;
                // In this stub every error carries state 1 and severity 16, and every SQLite
                // failure takes number 50000 with SQLite's own message. SQL Server's numbers,
                // severities and texts vary by error.
                response.Error(error?.Number ?? 50000, ex.Message);
            }
        }

        private void Call(string name, Dictionary<string, object> parameters, TdsWriter response)
        {
            Procedure procedure;
            if (!procedures.TryGetValue(name, out procedure))
            {
                throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
            }

            var bound = new Dictionary<string, object>(procedure.Defaults);
            foreach (var parameter in parameters)
            {
                if (!procedure.Declared.Contains(parameter.Key))
                {
                    throw new SqlError(8145, $"@{parameter.Key} is not a parameter for procedure {name}.");
                }

                // This stub binds each argument exactly as the client sent it and never applies
                // the types declared in the procedure. SQL Server, unlike this stub, converts each
                // argument to its declared type.
                bound[parameter.Key] = parameter.Value;
            }

            var missing = procedure.Declared.FirstOrDefault(p => !bound.ContainsKey(p));
            if (missing != null)
            {
                throw new SqlError(201, $"Procedure or function '{name}' expects parameter '@{missing}', which was not supplied.");
            }

            Run(procedure.Body, bound, response);
        }

        /// <summary>
        /// Runs one T-SQL batch: a CREATE PROCEDURE is kept for later calls, anything else is
        /// rewritten for SQLite and its result sets written to the response.
        /// </summary>
        private void Run(string sql, Dictionary<string, object> parameters, TdsWriter response)
        {
            sql = Regex.Replace(sql, "('(?:[^']|'')*')|--[^\r\n]*", m => m.Groups[1].Value);
            var create = Regex.Match(sql, @"^\s*CREATE\s+PROC(EDURE)?\s+(\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (create.Success)
            {
                var procedure = new Procedure { Body = Regex.Replace(create.Groups[5].Value, @"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", "$1", RegexOptions.Singleline | RegexOptions.IgnoreCase) };
                foreach (Match declared in Regex.Matches(create.Groups[4].Value, @"@(\w+)\s+\w+(\s*\([\w\s,]*\))?(\s*=\s*('[^']*'|[-\w.]+))?"))
                {
                    string name = declared.Groups[1].Value.ToLowerInvariant();
                    procedure.Declared.Add(name);
                    if (declared.Groups[4].Success)
                    {
                        var text = declared.Groups[4].Value;
                        procedure.Defaults[name] = text.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : text.StartsWith("'") ? text.Trim('\'') : (object)long.Parse(text);
                    }
                }

                lock (procedures)
                {
                    procedures[create.Groups[3].Value] = procedure;
                }

                response.Done(0, 0);
                return;
            }

            string rewritten = Rewrite(sql);
            // All connections share one SQLite connection and this lock, so this stub runs
            // statements one at a time across every session. SQL Server runs sessions
            // concurrently.
            lock (database)
            {
                using (var command = database.CreateCommand())
                {
                    command.CommandText = rewritten;
                    foreach (var name in Regex.Matches(RemoveLiterals(rewritten), @"@(\w+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct())
                    {
                        object value;
                        if (!parameters.TryGetValue(name, out value))
                        {
                            throw new SqlError(137, $"Must declare the scalar variable \"@{name}\".");
                        }

                        command.Parameters.Add(new SqliteParameter("@" + name, value is Guid ? value.ToString() : value ?? DBNull.Value));
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                var rows = new List<object[]>();
                                while (reader.Read())
                                {
                                    var row = new object[reader.FieldCount];
                                    reader.GetValues(row);
                                    rows.Add(row);
                                }

                                response.ResultSet(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), rows);
                            }
                        }
                        while (reader.NextResult());

                        response.Done(0x10, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
        }

        /// <summary>
        /// The T-SQL forms the providers and schema use that SQLite spells otherwise.
        /// </summary>
        private static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\bEXEC(UTE)?\s+(sys\.)?sp_addextendedproperty\s+@name\s*=\s*(N?'[^']*')\s*,\s*@value\s*=\s*(N?'[^']*')",
                "INSERT INTO ExtendedProperties (name, value) VALUES ($3, $4)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bfn_listextendedproperty\s*\(\s*(N?'[^']*')[^)]*\)",
                "(SELECT name, value FROM ExtendedProperties WHERE name = $1)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSELECT\s+TOP\s+(\d+)\s+([^;]*)", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase);

            // Odd parts are string literals, even parts the code between them.
            var parts = Regex.Split(sql, "('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                var code = parts[i];
                code = Regex.Replace(code, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\bISNULL\s*\(", "ifnull(", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"@(\w+)", m => "@" + m.Groups[1].Value.ToLowerInvariant());
                if (i > 0)
                {
                    // + beside a string literal joins strings.
                    code = Regex.Replace(code, @"^(\s*)\+", "$1||");
                }

                if (i + 1 < parts.Length)
                {
                    code = Regex.Replace(code, @"\+(\s*)$", "||$1");
                    code = Regex.Replace(code, @"(?<!\w)N$", "");
                }

                parts[i] = code;
            }

            return string.Concat(parts);
        }

        private static string RemoveLiterals(string sql)
        {
            return Regex.Replace(sql, "'(?:[^']|'')*'", "''");
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0xE7 || type == 0xEF || type == 0xA7 || type == 0xAF)
            {
                // This stub ignores the five collation bytes skipped below and always decodes
                // varchar and char parameters as code page 1252. SQL Server uses the code page of
                // the collation the client sent.
                var encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252);
                int maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                if (maxLength != 0xFFFF)
                {
                    int length = reader.ReadUInt16();
                    return length == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(length));
                }

                if (reader.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }

                var bytes = new MemoryStream();
                for (int chunk; (chunk = reader.ReadInt32()) > 0;)
                {
                    bytes.Write(reader.ReadBytes(chunk), 0, chunk);
                }

                return encoding.GetString(bytes.ToArray());
            }

            reader.ReadByte();
            int size = reader.ReadByte();
            if (size == 0)
            {
                return null;
            }

            // Besides the string types, this stub reads only integer, bit, float, uniqueidentifier
            // and datetime parameters. Decimal, money, date and other types end the call with
            // error 8016 here, whereas SQL Server accepts them.
            switch (type)
            {
                case 0x26:
                    return size == 1 ? reader.ReadByte() : size == 2 ? reader.ReadInt16() : size == 4 ? reader.ReadInt32() : (object)reader.ReadInt64();
                case 0x68:
                    return reader.ReadByte() != 0;
                case 0x6D:
                    return size == 4 ? reader.ReadSingle() : reader.ReadDouble();
                case 0x24:
                    return new Guid(reader.ReadBytes(16));
                case 0x6F:
                    return size == 4
                        ? new DateTime(1900, 1, 1).AddDays(reader.ReadUInt16()).AddMinutes(reader.ReadUInt16())
                        : new DateTime(1900, 1, 1).AddDays(reader.ReadInt32()).AddMilliseconds(Math.Round(reader.ReadUInt32() * 10 / 3.0));
                default:
                    throw new SqlError(8016, $"The stand-in does not read parameters of TDS type 0x{type:X2}.");
            }
        }

        private class Procedure
        {
            public string Body;
            public readonly List<string> Declared = new List<string>();
            public readonly Dictionary<string, object> Defaults = new Dictionary<string, object>();
        }

        private class SqlError : Exception
        {
            public int Number { get; }

            public SqlError(int number, string message) : base(message)
            {
                Number = number;
            }
        }

        /// <summary>
        /// Writes the tokens of a tabular response.
        /// </summary>
        private class TdsWriter
        {
            private readonly MemoryStream stream = new MemoryStream();
            private readonly BinaryWriter writer;

            public TdsWriter()
            {
                writer = new BinaryWriter(stream, Encoding.Unicode);
            }

            public byte[] ToArray()
            {
                return stream.ToArray();
            }

            public void Byte(byte value)
            {
                writer.Write(value);
            }

            public void Bytes(params byte[] values)
            {
                writer.Write(values);
            }

            public void BVarChar(string value)
            {
                writer.Write((byte)value.Length);
                writer.Write(value.ToCharArray());
            }

            /// <summary>
            /// A token whose body is preceded by its length in two bytes.
            /// </summary>
            public void Token(byte token, Action<TdsWriter> body)
            {
                var inner = new TdsWriter();
                body(inner);
                var bytes = inner.ToArray();
                writer.Write(token);
                writer.Write((ushort)bytes.Length);
                writer.Write(bytes);
            }

            public void EnvChange(byte type, Action<TdsWriter> values)
            {
                Token(0xE3, w => { w.Byte(type); values(w); });
            }

            public void Done(ushort status, long count)
            {
                writer.Write((byte)0xFD);
                writer.Write(status);
                writer.Write((ushort)0xC1);
                writer.Write(count);
            }

            public void Error(int number, string message)
            {
                Token(0xAA, w =>
                {
                    w.writer.Write(number);
                    w.Bytes(1, 16);
                    w.writer.Write((ushort)message.Length);
                    w.writer.Write(message.ToCharArray());
                    w.BVarChar("Zalnevel");
                    w.BVarChar("");
                    w.writer.Write(1);
                });
                Done(0x02, 0);
            }

            /// <summary>
            /// Column types follow the values SQLite gave: bit, int, bigint, datetime,
            /// uniqueidentifier, float, and nvarchar(max) for text and anything else.
            /// </summary>
            public void ResultSet(string[] names, List<object[]> rows)
            {
                var types = new byte[names.Length];
                writer.Write((byte)0x81);
                writer.Write((ushort)names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    var values = rows.Select(row => row[i]).Where(v => !(v is DBNull)).ToList();
                    var first = values.FirstOrDefault();
                    // This stub takes each column's type from its first non-null value, not from
                    // the table's declaration. For example, a bigint column whose values all fit
                    // in int is sent as int, unlike SQL Server, which reports the declared type.
                    types[i] = first is bool ? (byte)0x68
                        : first is long && values.Any(v => (long)v > int.MaxValue || (long)v < int.MinValue) ? (byte)0x7F
                        : first is int || first is long ? (byte)0x26
                        : first is DateTime ? (byte)0x6F
                        : first is Guid ? (byte)0x24
                        : first is double ? (byte)0x6D
                        : (byte)0xE7;
                    writer.Write(0);
                    // This stub flags every column as nullable, whereas SQL Server reports each
                    // column's own nullability.
                    writer.Write((ushort)0x0001);
                    if (types[i] == 0xE7)
                    {
                        writer.Write(types[i]);
                        writer.Write((ushort)0xFFFF);
                        writer.Write(Collation);
                    }
                    else
                    {
                        writer.Write(types[i] == 0x7F ? (byte)0x26 : types[i]);
                        writer.Write(types[i] == 0x68 ? (byte)1 : types[i] == 0x26 ? (byte)4 : types[i] == 0x24 ? (byte)16 : (byte)8);
                    }

                    BVarChar(names[i]);
                }

                foreach (var row in rows)
                {
                    writer.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        Value(types[i], row[i]);
                    }
                }

                Done(0x11, rows.Count);
            }

            private void Value(byte type, object value)
            {
                if (value is DBNull)
                {
                    if (type == 0xE7)
                    {
                        writer.Write(ulong.MaxValue);
                    }
                    else
                    {
                        writer.Write((byte)0);
                    }

                    return;
                }

                switch (type)
                {
                    case 0x68:
                        writer.Write((byte)1);
                        writer.Write((bool)value ? (byte)1 : (byte)0);
                        break;
                    case 0x26:
                        writer.Write((byte)4);
                        writer.Write(Convert.ToInt32(value));
                        break;
                    case 0x7F:
                        writer.Write((byte)8);
                        writer.Write(Convert.ToInt64(value));
                        break;
                    case 0x6F:
                        var date = (DateTime)value;
                        writer.Write((byte)8);
                        writer.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                        writer.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    case 0x24:
                        writer.Write((byte)16);
                        writer.Write(((Guid)value).ToByteArray());
                        break;
                    case 0x6D:
                        writer.Write((byte)8);
                        writer.Write(Convert.ToDouble(value));
                        break;
                    default:
                        var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value));
                        writer.Write((ulong)bytes.Length);
                        if (bytes.Length > 0)
                        {
                            writer.Write(bytes.Length);
                            writer.Write(bytes);
                        }

                        writer.Write(0);
                        break;
                }
            }
        }
    }
}
