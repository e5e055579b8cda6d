/*
 * Stand-in for Microsoft SQL Server, which can't run here. It listens on a loopback port and speaks
 * the part of TDS 7.4 that Mono's SqlClient uses: PRELOGIN (answered without encryption), LOGIN7
 * (any login is accepted) and RPC requests for stored procedures. Each procedure is the block of
 * SQL of the same name in procedures.sql, run on a SQLite database with the request's parameters
 * bound by name; the first statement of the block that returns columns is the procedure's result.
 * Usage: mono SqlServerStub.exe PORT DATABASE_FILE
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    public class TdsServer
    {
        private readonly SqliteConnection db;
        private readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General, code page 1252

        public static void Main(string[] args)
        {
            new TdsServer(args[1]).Start(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on localhost port " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens (or makes) the database and runs the part of procedures.sql before the first
        /// procedure: the tables and the seed.
        /// </summary>
        public TdsServer(string databaseFile)
        {
            string name = "";
            StringBuilder block = new StringBuilder();
            string sqlFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "procedures.sql");
            foreach (string line in File.ReadAllLines(sqlFile))
            {
                if (line.StartsWith("-- PROCEDURE "))
                {
                    procedures[name] = block.ToString();
                    name = line.Substring(13).Trim();
                    block.Length = 0;
                }
                else
                {
                    block.AppendLine(line);
                }
            }
            procedures[name] = block.ToString();
            db = new SqliteConnection("Data Source=" + databaseFile);
            db.Open();
            using (SqliteCommand command = new SqliteCommand(procedures[""], db))
            {
                command.ExecuteNonQuery();
            }
        }

        public void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        private void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    int type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        // SQL batches and any other message type get an error token here, whereas
                        // SQL Server runs batches.
                        if (type == 0x12)
                            PreLogin(writer);
                        else if (type == 0x10)
                            Login(writer);
                        else if (type == 0x03)
                            Rpc(message, writer);
                        else
                            Error(writer, "TDS message type " + type + " is not served by the stand-in");
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message; null at the end
        /// of the stream.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload))
                    return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a tabular-result message in packets of at most 4096 bytes.
        /// </summary>
        private static void WriteMessage(Stream stream, byte[] message)
        {
            byte packetId = 1;
            for (int offset = 0; offset < message.Length || offset == 0; packetId++)
            {
                int length = Math.Min(4088, message.Length - offset);
                bool last = offset + length >= message.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId;
                Array.Copy(message, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
                if (last)
                    break;
            }
        }

        /// <summary>
        /// The client's PRELOGIN payload is not read. The reply is the same fixed set of options
        /// whatever the client asked for.
        /// </summary>
        private static void PreLogin(BinaryWriter w)
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS, each with a big-endian
            // offset and length, then the terminator and the data.
            byte[][] options = { new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(tokens[i]);
                w.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options)
                w.Write(option);
        }

        /// <summary>
        /// The LOGIN7 payload is ignored, and the only environment change sent is the collation.
        /// SQL Server checks the credentials and also reports the database and packet size.
        /// </summary>
        private static void Login(BinaryWriter w)
        {
            Token(w, 0xE3, body =>
            {
                body.Write((byte)7); // the collation the client sends with NVARCHAR parameters
                body.Write((byte)Collation.Length);
                body.Write(Collation);
                body.Write((byte)0);
            });
            Token(w, 0xAD, body =>
            {
                body.Write((byte)1); // T-SQL
                body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                BVarChar(body, "SQL Server stand-in");
                body.Write(new byte[] { 12, 0, 0x07, 0xD0 });
            });
            Done(w, 0xFD, 0, 0);
        }

        /// <summary>
        /// Runs one stored procedure call: the name, then the parameters as name, status, type
        /// and value, for the types the client sends (INTN, BITN, NVARCHAR).
        /// </summary>
        private void Rpc(byte[] m, BinaryWriter w)
        {
            int pos = BitConverter.ToInt32(m, 0); // skips ALL_HEADERS
            int nameLength = BitConverter.ToUInt16(m, pos);
            string name = Encoding.Unicode.GetString(m, pos + 2, nameLength * 2).Trim();
            pos += 2 + nameLength * 2 + 2;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            try
            {
                while (pos < m.Length)
                {
                    string parameterName = Encoding.Unicode.GetString(m, pos + 1, m[pos] * 2);
                    pos += 1 + m[pos] * 2 + 1;
                    byte type = m[pos++];
                    int length;
                    object value = DBNull.Value;
                    if (type == 0x26 || type == 0x68)
                    {
                        length = m[pos + 1];
                        pos += 2;
                        if (length == 4)
                            value = BitConverter.ToInt32(m, pos);
                        else if (length == 1)
                            value = m[pos] != 0;
                    }
                    else if (type == 0xE7 && BitConverter.ToUInt16(m, pos) != 0xFFFF)
                    {
                        pos += 2 + Collation.Length;
                        length = BitConverter.ToUInt16(m, pos);
                        pos += 2;
                        if (length == 0xFFFF)
                            length = 0;
                        else
                            value = Encoding.Unicode.GetString(m, pos, length);
                    }
                    else
                    {
                        // Only INTN, BITN and NVARCHAR parameters are read, and any other type
                        // fails the call. SQL Server accepts every parameter type.
                        throw new NotSupportedException("Parameter " + parameterName + " has a type the stand-in does not read: " + type);
                    }
                    pos += length;
                    parameters.Add(new SqliteParameter(parameterName, value));
                }
                string sql;
                if (!procedures.TryGetValue(name, out sql) || name == "")
                    throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                Execute(sql, parameters, w);
            }
            catch (Exception e)
            {
                Console.WriteLine(name + ": " + e.Message);
                Error(w, e.Message);
            }
        }

        private void Execute(string sql, List<SqliteParameter> parameters, BinaryWriter w)
        {
            List<object[]> rows = new List<object[]>();
            string[] names;
            Type[] types;
            lock (db)
            {
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    command.Parameters.AddRange(parameters.ToArray());
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        names = new string[reader.FieldCount];
                        types = new Type[reader.FieldCount];
                        for (int i = 0; i < names.Length; i++)
                        {
                            names[i] = reader.GetName(i);
                            types[i] = reader.GetFieldType(i);
                        }
                        while (reader.Read())
                        {
                            object[] row = new object[names.Length];
                            reader.GetValues(row);
                            rows.Add(row);
                            for (int i = 0; i < names.Length; i++)
                                if (types[i] == typeof(object) && !(row[i] is DBNull))
                                    types[i] = row[i].GetType();
                        }
                    }
                }
            }
            if (names.Length > 0)
            {
                w.Write((byte)0x81); // COLMETADATA
                w.Write((ushort)names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    w.Write(0); // user type
                    w.Write((ushort)0x0001); // nullable
                    // Every column is sent as BITN, a 4-byte INTN or NVARCHAR, whatever type the
                    // query gives. SQL Server describes each column by its own declared type.
                    if (types[i] == typeof(bool))
                        w.Write(new byte[] { 0x68, 1 });
                    else if (types[i] == typeof(long) || types[i] == typeof(int))
                        w.Write(new byte[] { 0x26, 4 });
                    else
                    {
                        types[i] = typeof(string);
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(Collation);
                    }
                    BVarChar(w, names[i]);
                }
                foreach (object[] row in rows)
                {
                    w.Write((byte)0xD1); // ROW
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (types[i] == typeof(string))
                        {
                            if (row[i] is DBNull)
                                w.Write((ushort)0xFFFF);
                            else
                                UsVarCharBytes(w, Convert.ToString(row[i]));
                        }
                        else if (row[i] is DBNull)
                            w.Write((byte)0);
                        else if (types[i] == typeof(bool))
                            w.Write(new byte[] { 1, (byte)(Convert.ToBoolean(row[i]) ? 1 : 0) });
                        else
                        {
                            w.Write((byte)4);
                            w.Write(Convert.ToInt32(row[i]));
                        }
                    }
                }
            }
            // No RETURNSTATUS token comes before this DONEPROC. SQL Server sends one for each
            // procedure call and reports every result set, not just one.
            Done(w, 0xFE, names.Length > 0 ? 0x10 : 0, rows.Count);
        }

        private static void Error(BinaryWriter w, string message)
        {
            Token(w, 0xAA, body =>
            {
                body.Write(50000);
                body.Write((byte)1); // state
                body.Write((byte)16); // class
                body.Write((ushort)message.Length);
                body.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(body, "stand-in");
                BVarChar(body, "");
                body.Write(1); // line
            });
            Done(w, 0xFE, 0x02, 0);
        }

        private static void Done(BinaryWriter w, byte token, int status, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body.ToArray());
        }

        private static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private static void UsVarCharBytes(BinaryWriter w, string s)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(s);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }
    }
}
