// SQL Server stand-in, not SQL Server: it listens on 127.0.0.1 and speaks the part of TDS that
// System.Data.SqlClient uses to log in and run plain SQL batches (no encryption, no RPC), and hands
// every batch on to SQLite, one database file per Initial Catalog in the folder it is given.
// Start: mono SqlServer.exe <port> <login name> <password> <database folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Accepts each client on its own background thread, reads TDS messages packet by packet, and
    /// answers each with one reply: a fixed PRELOGIN answer, a LOGIN7 check that opens the
    /// catalog's SQLite file, or the tokens of a batch run on that client's own connection, which
    /// is disposed when the client leaves. Column types come from the values SQLite returns, not
    /// from a declared schema as in SQL Server, so a column holding only integers, even COUNT(*),
    /// which SQL Server types as int, goes out as an 8-byte integer and reaches SqlClient as long.
    /// </summary>
    public static class TdsServer
    {
        private const byte tabularResult = 0x04, intN = 0x26, fltN = 0x6D, varBinary = 0xA5, nVarChar = 0xE7;
        private const ushort doneMore = 0x01, doneError = 0x02, doneCount = 0x10, doneAttention = 0x20;

        private static string loginName, password, databaseFolder;

        public static void Main(string[] args)
        {
            loginName = args[1];
            password = args[2];
            databaseFolder = Directory.CreateDirectory(args[3]).FullName;

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void serve(TcpClient client)
        {
            SqliteConnection database = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = readMessage(stream, out type)) != null)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            // PRELOGIN: version 15.0.2000, encryption not supported.
                            writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                        }
                        else if (type == 0x10)
                        {
                            database = logIn(message, writer);
                        }
                        else if (type == 0x01 && database != null)
                        {
                            // SQL batch: ALL_HEADERS, whose first DWORD is its own length, then the text.
                            int headers = BitConverter.ToInt32(message, 0);
                            runBatch(database, Encoding.Unicode.GetString(message, headers, message.Length - headers), writer);
                        }
                        else if (type == 0x06)
                        {
                            writeDone(writer, doneAttention, 0, 0);
                        }
                        else
                        {
                            writeError(writer, 50000, 16, "The stand-in runs only SQL batches after a login.");
                        }
                        send(stream, reply.ToArray());
                        if (type == 0x10 && database == null)
                            return;
                    }
                }
            }
            catch (IOException)
            {
                // The client has gone.
            }
            finally
            {
                if (database != null)
                    database.Dispose();
            }
        }

        /// <summary>
        /// LOGIN7: checks the login name and password, then opens the SQLite file of the Initial
        /// Catalog (master when none is named); null after a login-failed error.
        /// </summary>
        private static SqliteConnection logIn(byte[] message, BinaryWriter writer)
        {
            // The password travels with each byte's nibbles swapped and then XORed with 0xA5.
            int passwordOffset = BitConverter.ToUInt16(message, 44);
            for (int i = passwordOffset; i < passwordOffset + 2 * BitConverter.ToUInt16(message, 46); i++)
            {
                int b = message[i] ^ 0xA5;
                message[i] = (byte)((b << 4) | (b >> 4));
            }

            string user = loginField(message, 40);
            if (user != loginName || loginField(message, 44) != password)
            {
                writeError(writer, 18456, 14, "Login failed for user '" + user + "'.");
                return null;
            }

            string catalog = loginField(message, 68);
            // A named catalog that has no file yet gets a new empty SQLite file, because opening
            // the connection creates it, whereas SQL Server refuses a login to a database it does
            // not have.
            SqliteConnection database = new SqliteConnection("Data Source=" + Path.Combine(databaseFolder,
                (catalog.Length > 0 ? catalog : "master") + ".db"));
            database.Open();

            // LOGINACK with the client's own TDS version, high byte first.
            uint version = BitConverter.ToUInt32(message, 4);
            string program = "SqlServerStandIn";
            // Unlike SQL Server, the login reply carries only LOGINACK and DONE, with no ENVCHANGE
            // for database, language or packet size, so the client keeps its starting packet size.
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + 2 * program.Length));
            writer.Write((byte)1);
            writer.Write(new byte[] { (byte)(version >> 24), (byte)(version >> 16), (byte)(version >> 8), (byte)version });
            writeBVarChar(writer, program);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            writeDone(writer, 0, 0, 0);
            return database;
        }

        private static string loginField(byte[] message, int at)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), 2 * BitConverter.ToUInt16(message, at + 2));
        }

        /// <summary>
        /// Each result set goes back as COLMETADATA, ROWs and DONE with its row count; the batch ends
        /// with DONE and the rows that its statements changed, or with SQLite's error.
        /// </summary>
        private static void runBatch(SqliteConnection database, string sql, BinaryWriter writer)
        {
            try
            {
                using (SqliteCommand command = new SqliteCommand(sql, database))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            writeResultSet(reader, writer);
                    } while (reader.NextResult());
                    reader.Close();
                    writeDone(writer, reader.RecordsAffected >= 0 ? doneCount : (ushort)0, 0xC3, Math.Max(reader.RecordsAffected, 0));
                }
            }
            catch (SqliteException ex)
            {
                // Every SQLite failure goes out as user error 50000 with severity 16, not as the
                // number SQL Server would give for the same fault.
                writeError(writer, 50000, 16, ex.Message);
            }
        }

        private static void writeResultSet(SqliteDataReader reader, BinaryWriter writer)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }

            // A column is bigint while all its values are integers, float once a real number shows,
            // varbinary for blobs, and nvarchar for text or when nothing but NULL is there.
            byte[] types = new byte[reader.FieldCount];
            writer.Write((byte)0x81);
            writer.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                foreach (object[] row in rows)
                    types[i] = Math.Max(types[i], tdsType(row[i]));
                if (types[i] == 0)
                    types[i] = nVarChar;

                writer.Write(0u);
                writer.Write((ushort)1);
                writer.Write(types[i]);
                if (types[i] == intN || types[i] == fltN)
                    writer.Write((byte)8);
                else
                    writer.Write((ushort)8000);
                if (types[i] == nVarChar)
                    writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                writeBVarChar(writer, reader.GetName(i));
            }

            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    bool isNull = row[i] is DBNull;
                    if (types[i] == intN || types[i] == fltN)
                    {
                        writer.Write((byte)(isNull ? 0 : 8));
                        if (!isNull && types[i] == intN)
                            writer.Write(Convert.ToInt64(row[i]));
                        else if (!isNull)
                            writer.Write(Convert.ToDouble(row[i]));
                    }
                    else if (isNull)
                    {
                        writer.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        byte[] data = row[i] as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        writer.Write((ushort)data.Length);
                        writer.Write(data);
                    }
                }
            }
            writeDone(writer, doneMore | doneCount, 0xC1, rows.Count);
        }

        private static byte tdsType(object value)
        {
            if (value is DBNull)
                return 0;
            TypeCode code = Type.GetTypeCode(value.GetType());
            if (code == TypeCode.Boolean || (code >= TypeCode.SByte && code <= TypeCode.UInt64))
                return intN;
            if (code >= TypeCode.Single && code <= TypeCode.Decimal)
                return fltN;
            return value is byte[] ? varBinary : nVarChar;
        }

        private static void writeError(BinaryWriter writer, int number, byte severity, string text)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + 2 * text.Length));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(severity);
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
            // Server and procedure names left empty, line number 1.
            writer.Write((ushort)0);
            writer.Write(1);
            writeDone(writer, doneError, 0, 0);
        }

        private static void writeDone(BinaryWriter writer, ushort status, ushort command, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rowCount);
        }

        private static void writeBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// Joins packets up to the one marked end of message; null when the client has gone.
        /// </summary>
        private static byte[] readMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!readFully(stream, header, 8))
                    return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!readFully(stream, body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool readFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply as tabular-result packets of at most 4096 bytes, the size a client starts with.
        /// </summary>
        private static void send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(4088, payload.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = tabularResult;
                packet[1] = (byte)(offset + size == payload.Length ? 1 : 0);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < payload.Length);
        }
    }
}
