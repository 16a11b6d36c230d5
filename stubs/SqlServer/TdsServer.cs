// Stand-in for SQL Server, which these machines lack: a small server on 127.0.0.1 that speaks the
// part of TDS 7.4 that System.Data.SqlClient uses (prelogin without encryption, login, SQL batches,
// RPC calls of stored procedures and of sp_executesql, result sets, row counts, errors) and hands
// every statement to one in-memory SQLite database shared by all connections, one at a time.
// Of T-SQL it turns into SQLite only what the project and its scripts send: N'' literals, DELETE
// without FROM, INSERT without INTO, INFORMATION_SCHEMA.TABLES, GO lines and CREATE PROCEDURE.
// Start: dotnet run --project stubs/SqlServer -- PORT SCRIPT.sql ...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    /// <summary>
    /// The stand-in server: runs scripts, then serves each connection on a thread of its own.
    /// </summary>
    public class TdsServer
    {
        private static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly byte[] PRELOGIN = { 0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
            0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF, 0x10, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00 };
        private static readonly Regex CREATE_PROC = new Regex(@"^(?:\s*--[^\n]*\n)*\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?.*?\bAS\b(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private const string NAME = "SqlServerStub";

        private readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly TcpListener listener;

        /// <summary>
        /// Port 0 takes a free port, which Port tells once started.
        /// </summary>
        public TdsServer(int port)
        {
            db.Open();
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]));
            for (int i = 1; i < args.Length; i++)
            {
                server.runScript(File.ReadAllText(args[i]));
            }
            server.start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs a T-SQL script batch by batch, the batches split by GO lines; a failing batch throws.
        /// </summary>
        public void runScript(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                runBatch(batch, null, new BinaryWriter(new MemoryStream()), false);
            }
        }

        public void start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // stop() closed the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void stop()
        {
            listener.Stop();
        }

        private void serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = readMessage(stream, out type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            w.Write(PRELOGIN);
                        }
                        else if (type == 0x10)
                        {
                            // Any login is accepted because the login message is never read. SQL
                            // Server checks the user and password.
                            w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
                            w.Write(COLLATION);
                            w.Write((byte)0);
                            w.Write((byte)0xAD);
                            w.Write((short)(10 + 2 * NAME.Length));
                            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                            writeBVarchar(w, NAME);
                            w.Write(new byte[] { 0x10, 0x00, 0x07, 0xD0 });
                            writeDone(w, 0xFD, 0, 0, 0);
                        }
                        else if (type == 0x06)
                        {
                            // An attention only gets a DONE. Each statement has already run to
                            // completion before its reply is sent, so nothing is cancelled, unlike
                            // in SQL Server.
                            writeDone(w, 0xFD, 0x20, 0, 0);
                        }
                        else
                        {
                            try
                            {
                                if (type == 0x01)
                                {
                                    int headers = BitConverter.ToInt32(message, 0);
                                    runBatch(Encoding.Unicode.GetString(message, headers, message.Length - headers), null, w, false);
                                }
                                else
                                {
                                    runRpc(message, w);
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure throws away any result sets already written for the
                                // batch and sends only the error. SQL Server still delivers the
                                // results produced before the error.
                                reply.SetLength(0);
                                writeError(w, e.Message);
                            }
                        }
                        w.Flush();
                        send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static byte[] readMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>
        /// Sends a reply in packets of at most 4096 bytes, the last one marked end of message.
        /// </summary>
        private static void send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte number = 1;
            do
            {
                int n = Math.Min(4088, payload.Length - offset);
                byte status = (byte)(offset + n == payload.Length ? 1 : 0);
                stream.Write(new byte[] { 0x04, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, number++, 0 });
                stream.Write(payload, offset, n);
                offset += n;
            } while (offset < payload.Length);
        }

        /// <summary>
        /// An RPC names a stored procedure, or is sp_executesql (id 10) with the statement, its
        /// declarations and then the named values.
        /// </summary>
        private void runRpc(byte[] message, BinaryWriter w)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(r.ReadInt32() - 4);
            ushort nameLength = r.ReadUInt16();
            string procName = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(2 * nameLength));
            if (procName == null && r.ReadUInt16() != 10)
            {
                throw new NotSupportedException("Only sp_executesql is served by id.");
            }
            r.ReadUInt16();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();
                parameters.Add(new KeyValuePair<string, object>(name, readValue(r)));
            }
            string sql;
            if (procName == null)
            {
                sql = (string)parameters[0].Value;
                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            }
            else
            {
                lock (db)
                {
                    if (!procedures.TryGetValue(procName, out sql))
                    {
                        throw new ArgumentException("Could not find stored procedure '" + procName + "'.");
                    }
                }
            }
            // Named parameters go to SQLite unchanged and are never matched against a declared
            // parameter list. SQL Server refuses a parameter that the procedure does not declare.
            runBatch(sql, parameters, w, true);
        }

        private static object readValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7)
            {
                ushort max = r.ReadUInt16();
                r.ReadBytes(COLLATION.Length);
                if (max != 0xFFFF)
                {
                    ushort length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                // nvarchar(max): a total length, then chunks up to an empty one.
                if (r.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream text = new MemoryStream();
                for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
                {
                    text.Write(r.ReadBytes(chunk));
                }
                return Encoding.Unicode.GetString(text.ToArray());
            }
            r.ReadByte();
            byte size = r.ReadByte();
            if (size == 0)
            {
                return null;
            }
            switch (type)
            {
                case 0x26:
                    return size == 8 ? r.ReadInt64() : size == 4 ? r.ReadInt32() : size == 2 ? r.ReadInt16() : r.ReadByte();
                case 0x68:
                    return r.ReadByte() != 0;
                case 0x6D:
                    return size == 8 ? r.ReadDouble() : r.ReadSingle();
            }
            // Only nvarchar, int, bit and float parameters are read here; any other type, such as
            // decimal or datetime, throws, whereas SQL Server accepts them.
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served.");
        }

        /// <summary>
        /// Keeps a CREATE PROCEDURE; runs anything else in SQLite and writes its result sets and
        /// row count, as a batch's DONE tokens or, inProc, as a procedure's.
        /// </summary>
        private void runBatch(string sql, List<KeyValuePair<string, object>> parameters, BinaryWriter w, bool inProc)
        {
            byte done = (byte)(inProc ? 0xFF : 0xFD);
            int affected;
            lock (db)
            {
                Match proc = CREATE_PROC.Match(sql);
                if (proc.Success)
                {
                    // The body is kept as text without being checked, so syntax errors surface
                    // only when the procedure is called. A second CREATE with the same name
                    // silently replaces the first, whereas SQL Server refuses a name that is
                    // already in use.
                    procedures[proc.Groups[1].Value] = proc.Groups[2].Value;
                    writeDone(w, 0xFD, 0, 0, 0);
                    return;
                }
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = translate(sql);
                    foreach (KeyValuePair<string, object> p in parameters ?? new List<KeyValuePair<string, object>>())
                    {
                        cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    }
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                writeResult(reader, w, done);
                            }
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                }
            }
            if (inProc)
            {
                if (affected >= 0)
                {
                    writeDone(w, 0xFF, 0x11, 0xC3, affected);
                }
                // The return status is always 0. SQL Server sends the value the procedure RETURNs.
                w.Write((byte)0x79);
                w.Write(0);
                writeDone(w, 0xFE, 0, 0xE0, 0);
            }
            else
            {
                writeDone(w, 0xFD, affected >= 0 ? 0x10 : 0, 0xC3, Math.Max(affected, 0));
            }
        }

        /// <summary>
        /// The T-SQL that the project sends, as SQLite reads it; string literals are left alone.
        /// </summary>
        private static string translate(string sql)
        {
            StringBuilder result = new StringBuilder();
            // Only the rewrites below are made. Other T-SQL, such as TOP or GETDATE(), reaches
            // SQLite unchanged and fails or behaves as SQLite defines it.
            string[] pieces = Regex.Split(sql, "('(?:[^']|'')*')");
            for (int i = 0; i < pieces.Length; i++)
            {
                string piece = pieces[i];
                if (i % 2 == 0)
                {
                    if (i + 1 < pieces.Length)
                    {
                        piece = Regex.Replace(piece, @"(?<![\w@#$])N$", "", RegexOptions.IgnoreCase);
                    }
                    piece = Regex.Replace(piece, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
                    piece = Regex.Replace(piece, @"\bINSERT\s+(?!INTO\b)", "INSERT INTO ", RegexOptions.IgnoreCase);
                    piece = Regex.Replace(piece, @"\bINFORMATION_SCHEMA\.TABLES\b",
                        "(SELECT name COLLATE NOCASE AS TABLE_NAME FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
                }
                result.Append(piece);
            }
            return result.ToString();
        }

        /// <summary>
        /// Column types follow the declared ones; an undeclared or int column takes its values'
        /// type: int while they fit, else bigint, float or nvarchar.
        /// </summary>
        private static char columnType(string declared, List<object[]> rows, int column)
        {
            string name = declared.ToLowerInvariant();
            if (name.StartsWith("bigint"))
            {
                return 'l';
            }
            if (name.StartsWith("bit"))
            {
                return 'b';
            }
            if (name.Contains("float") || name.Contains("real") || name.Contains("double"))
            {
                return 'f';
            }
            if (name.Contains("char") || name.Contains("text"))
            {
                return 's';
            }
            // Without a declared type, a column's wire type comes from the values returned: a
            // column with no rows is sent as int, and a single string among its values makes it
            // nvarchar. SQL Server takes result types from the query and the schema.
            char type = 'i';
            foreach (object[] row in rows)
            {
                object value = row[column];
                if (value is string)
                {
                    return 's';
                }
                if (value is double)
                {
                    type = 'f';
                }
                else if (value is long && type == 'i' && ((long)value > int.MaxValue || (long)value < int.MinValue))
                {
                    type = 'l';
                }
            }
            return type;
        }

        private static void writeResult(SqliteDataReader reader, BinaryWriter w, byte done)
        {
            string[] declared = new string[reader.FieldCount];
            for (int i = 0; i < declared.Length; i++)
            {
                declared[i] = reader.GetDataTypeName(i);
            }
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            char[] types = new char[declared.Length];
            w.Write((byte)0x81);
            w.Write((short)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = columnType(declared[i], rows, i);
                w.Write(0);
                w.Write((short)1);
                switch (types[i])
                {
                    case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                    case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                    default: w.Write(new byte[] { 0xE7, 0x40, 0x1F }); w.Write(COLLATION); break;
                }
                writeBVarchar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    object value = row[i];
                    if (types[i] == 's')
                    {
                        byte[] text = value == DBNull.Value ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ushort)(text == null ? 0xFFFF : text.Length));
                        w.Write(text ?? new byte[0]);
                    }
                    else if (value == DBNull.Value)
                    {
                        w.Write((byte)0);
                    }
                    else
                    {
                        switch (types[i])
                        {
                            case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(value)); break;
                            case 'l': w.Write((byte)8); w.Write(Convert.ToInt64(value)); break;
                            case 'b': w.Write((byte)1); w.Write(Convert.ToBoolean(value)); break;
                            default: w.Write((byte)8); w.Write(Convert.ToDouble(value)); break;
                        }
                    }
                }
            }
            writeDone(w, done, 0x11, 0xC1, rows.Count);
        }

        private static void writeDone(BinaryWriter w, byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((short)status);
            w.Write((short)command);
            w.Write(count);
        }

        private static void writeBVarchar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// An ERROR token of class 16, then DONE with the error bit, so that the client throws
        /// SqlException with the message and keeps the connection.
        /// </summary>
        private static void writeError(BinaryWriter w, string message)
        {
            w.Write((byte)0xAA);
            w.Write((short)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * NAME.Length + 1 + 4));
            // Every error carries number 50000, state 1 and class 16, whatever went wrong. SQL
            // Server sends each error's own number, so code that tests SqlException.Number sees
            // different values here.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((short)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            writeBVarchar(w, NAME);
            writeBVarchar(w, "");
            w.Write(0);
            writeDone(w, 0xFD, 0x02, 0, 0);
        }
    }
}
