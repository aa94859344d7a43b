// Stand-in for SQL Server: a small TDS 7.4 server that hands every statement on to SQLite.
// Usage: mono SqlServer.exe <port> <data folder> <seed.sql>...
// One process is one instance. Each database is <data folder>/<name>.db, picked by the login's
// database; a new data folder is filled by running each <name>.sql seed into <name>.db. The sys
// database is attached as sys on every connection; its sql_logins table holds the SQL logins.
// Columns go back as NVARCHAR; no encryption, no MARS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace WelreRel.SQLDBManager.Stubs
{
    static class SqlServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static string data;

        static void Main(string[] args)
        {
            data = Path.GetFullPath(args[1]);
            foreach (Type function in typeof(SqlServer).GetNestedTypes(System.Reflection.BindingFlags.NonPublic))
                SqliteFunction.RegisterFunction(function);
            if (!Directory.Exists(data))
            {
                Directory.CreateDirectory(data);
                foreach (string seed in args.Skip(2))
                    using (SqliteConnection db = Open(Path.GetFileNameWithoutExtension(seed), false))
                        new SqliteCommand(File.ReadAllText(seed), db).ExecuteNonQuery();
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        static SqliteConnection Open(string database, bool attachSys)
        {
            // A database name with no file gets a new empty database here, because SQLite creates
            // missing files; SQL Server instead refuses a login to a database it does not have.
            var db = new SqliteConnection("Data Source=" + Path.Combine(data, database + ".db") + ";Default Timeout=10");
            db.Open();
            if (attachSys)
            {
                var attach = new SqliteCommand("attach database @file as sys", db);
                attach.Parameters.Add(new SqliteParameter("@file", Path.Combine(data, "sys.db")));
                attach.ExecuteNonQuery();
            }
            return db;
        }

        static void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    int type;
                    byte[] message;
                    while ((message = Receive(stream, out type)) != null)
                    {
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply);
                        // Packet types other than prelogin, login, SQL batch and RPC get only a
                        // done token with the attention bit set, unlike SQL Server, which carries
                        // out requests such as transaction manager ones.
                        if (type == 18)
                            // PRELOGIN: VERSION, ENCRYPTION not supported, MARS off
                            w.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2, 0 });
                        else if (type == 16)
                            db = Login(message, w);
                        else if (type == 1)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            Execute(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>(), w);
                        }
                        else if (type == 3)
                        {
                            List<SqliteParameter> parameters = Rpc(message);
                            Execute(db, (string)parameters[0].Value, parameters.Skip(2).ToList(), w);
                        }
                        else
                            Done(w, 0x20, 0);
                        Send(stream, reply.ToArray());
                        if (type == 16 && db == null)
                            return;
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    if (db != null)
                        db.Dispose();
                }
            }
        }

        static byte[] Receive(Stream stream, out int type)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(stream, header))
                    return null;
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int done = 0, read; done < buffer.Length; done += read)
                if ((read = stream.Read(buffer, done, buffer.Length - done)) <= 0)
                    return false;
            return true;
        }

        /// <summary>Sends a reply as tabular-result packets of at most 4096 bytes.</summary>
        static void Send(Stream stream, byte[] reply)
        {
            int at = 0;
            byte id = 1;
            do
            {
                int size = Math.Min(4088, reply.Length - at);
                byte[] packet = new byte[size + 8];
                packet[0] = 4;
                packet[1] = (byte)(at + size == reply.Length ? 1 : 0);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = id++;
                Array.Copy(reply, at, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                at += size;
            } while (at < reply.Length);
        }

        static string Field(byte[] login, int at)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
        }

        /// <summary>LOGIN7: checks the SQL login against sys.sql_logins; null when it does not fit.</summary>
        static SqliteConnection Login(byte[] login, BinaryWriter w)
        {
            string user = Field(login, 40);
            byte[] password = Encoding.Unicode.GetBytes(Field(login, 44));
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            string database = Field(login, 68);
            // An empty login database means master here, unlike SQL Server, which uses the login's
            // own default database.
            if (database == "")
                database = "master";
            SqliteConnection db = Open(database, true);
            // Unlike SQL Server, whose sys.sql_logins keeps only password hashes, this compares
            // against a plain password column.
            var check = new SqliteCommand("select count(*) from sys.sql_logins where name = @name and password = @password", db);
            check.Parameters.Add(new SqliteParameter("@name", user));
            check.Parameters.Add(new SqliteParameter("@password", Encoding.Unicode.GetString(password)));
            if (Convert.ToInt32(check.ExecuteScalar()) == 0)
            {
                db.Dispose();
                Error(w, 18456, 14, "Login failed for user '" + user + "'.");
                return null;
            }
            Token(w, 0xAD, new byte[] { 1, 0x74, 0, 0, 4 }.Concat(BVarchar("SqlServer")).Concat(new byte[] { 14, 0, 0, 0 }));
            Token(w, 0xE3, new byte[] { 1 }.Concat(BVarchar(database)).Concat(BVarchar("master")));
            Token(w, 0xE3, new byte[] { 7, 5 }.Concat(Collation).Concat(new byte[] { 0 }));
            Token(w, 0xE3, new byte[] { 4 }.Concat(BVarchar("4096")).Concat(BVarchar("4096")));
            Done(w, 0, 0);
            return db;
        }

        /// <summary>sp_executesql: the statement, the parameters' declaration, then the parameters.</summary>
        static List<SqliteParameter> Rpc(byte[] m)
        {
            int at = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, at);
            // The procedure's name or number is skipped unread, so any RPC runs as if it were
            // sp_executesql, unlike SQL Server, which runs the procedure it names.
            at += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            var parameters = new List<SqliteParameter>();
            while (at < m.Length)
            {
                string name = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
                at += 1 + m[at] * 2 + 1;
                byte type = m[at++];
                object value = null;
                if (type == 0x26)
                {
                    int length = m[at + 1];
                    at += 2;
                    if (length > 0)
                        value = length == 8 ? BitConverter.ToInt64(m, at) : length == 4 ? BitConverter.ToInt32(m, at) : length == 2 ? BitConverter.ToInt16(m, at) : m[at];
                    at += length;
                }
                else
                {
                    // Every parameter type except the integer one is read with the character and
                    // binary layout; SQL Server also accepts types with other layouts, such as
                    // datetime and decimal.
                    int max = BitConverter.ToUInt16(m, at);
                    at += 2 + (type == 0xA5 ? 0 : 5);
                    var bytes = new MemoryStream();
                    bool isNull;
                    if (max == 0xFFFF)
                    {
                        isNull = BitConverter.ToInt64(m, at) == -1;
                        at += 8;
                        for (int chunk; !isNull && (chunk = BitConverter.ToInt32(m, at)) > 0; at += 4 + chunk)
                            bytes.Write(m, at + 4, chunk);
                        at += isNull ? 0 : 4;
                    }
                    else
                    {
                        int length = BitConverter.ToUInt16(m, at);
                        isNull = length == 0xFFFF;
                        at += 2;
                        if (!isNull)
                            bytes.Write(m, at, length);
                        at += isNull ? 0 : length;
                    }
                    if (!isNull)
                        value = type == 0xE7 ? Encoding.Unicode.GetString(bytes.ToArray()) : type == 0xA7 ? (object)Encoding.UTF8.GetString(bytes.ToArray()) : bytes.ToArray();
                }
                parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
            }
            return parameters;
        }

        /// <summary>Runs the statement in SQLite: its rows as NVARCHAR columns, or its error.</summary>
        static void Execute(SqliteConnection db, string sql, List<SqliteParameter> parameters, BinaryWriter w)
        {
            var reply = new MemoryStream();
            var rows = new BinaryWriter(reply);
            try
            {
                using (var command = new SqliteCommand(sql, db))
                {
                    parameters.ForEach(parameter => command.Parameters.Add(parameter));
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                                continue;
                            rows.Write((byte)0x81);
                            rows.Write((ushort)reader.FieldCount);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                rows.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F });
                                rows.Write(Collation);
                                rows.Write(BVarchar(reader.GetName(i)));
                            }
                            long count = 0;
                            for (; reader.Read(); count++)
                            {
                                rows.Write((byte)0xD1);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    byte[] value = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                    rows.Write((ushort)(value == null ? 0xFFFF : value.Length));
                                    rows.Write(value ?? new byte[0]);
                                }
                            }
                            Done(rows, 0x11, count);
                        } while (reader.NextResult());
                        Done(rows, 0x10, Math.Max(reader.RecordsAffected, 0));
                    }
                }
                w.Write(reply.ToArray());
            }
            catch (SqliteException e)
            {
                // Every SQLite error goes back as number 50000 with severity 16, unlike SQL
                // Server, which gives each error its own number and severity.
                Error(w, 50000, 16, e.Message);
            }
        }

        static byte[] BVarchar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        static void Token(BinaryWriter w, byte token, IEnumerable<byte> body)
        {
            byte[] bytes = body.ToArray();
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        static void Done(BinaryWriter w, int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        static void Error(BinaryWriter w, int number, byte severity, string text)
        {
            Token(w, 0xAA, BitConverter.GetBytes(number).Concat(new byte[] { 1, severity }).Concat(BitConverter.GetBytes((ushort)text.Length))
                .Concat(Encoding.Unicode.GetBytes(text)).Concat(BVarchar("SqlServer")).Concat(new byte[] { 0 }).Concat(BitConverter.GetBytes(1)));
            Done(w, 2, 0);
        }

        /// <summary>
        /// In a statement, varchar(n) evaluates to the text varchar, which SQL Server has no
        /// function for; it only fills convert's first argument, which is ignored.
        /// </summary>
        [SqliteFunction(Name = "varchar", Arguments = 1, FuncType = FunctionType.Scalar)]
        class Varchar : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return "varchar";
            }
        }

        /// <summary>convert(type, value): binary data becomes its text, as convert(varchar(n), ...) does.</summary>
        [SqliteFunction(Name = "convert", Arguments = 2, FuncType = FunctionType.Scalar)]
        class ConvertTo : SqliteFunction
        {
            /// <summary>
            /// Any value that is not binary comes back unchanged, unlike SQL Server's CONVERT,
            /// which casts it to the named type.
            /// </summary>
            public override object Invoke(object[] args)
            {
                return args[1] is byte[] ? Encoding.UTF8.GetString((byte[])args[1]) : args[1];
            }
        }

        /// <summary>AES keyed by the pass phrase's SHA-256; the blob starts with a check of the key.</summary>
        [SqliteFunction(Name = "EncryptByPassPhrase", Arguments = 2, FuncType = FunctionType.Scalar)]
        class EncryptByPassPhrase : SqliteFunction
        {
            /// <summary>
            /// The blob layout is this stub's own and does not match what SQL Server's
            /// ENCRYPTBYPASSPHRASE gives, so neither can decrypt the other's blobs.
            /// </summary>
            public override object Invoke(object[] args)
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key(args[0]);
                    byte[] text = Encoding.UTF8.GetBytes(Convert.ToString(args[1]));
                    return Check(aes.Key).Concat(aes.IV).Concat(aes.CreateEncryptor().TransformFinalBlock(text, 0, text.Length)).ToArray();
                }
            }
        }

        /// <summary>NULL when the pass phrase does not fit, as SQL Server gives.</summary>
        [SqliteFunction(Name = "DecryptByPassPhrase", Arguments = 2, FuncType = FunctionType.Scalar)]
        class DecryptByPassPhrase : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                byte[] blob = args[1] as byte[];
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key(args[0]);
                    if (blob == null || !blob.Take(8).SequenceEqual(Check(aes.Key)))
                        return DBNull.Value;
                    aes.IV = blob.Skip(8).Take(16).ToArray();
                    return aes.CreateDecryptor().TransformFinalBlock(blob, 24, blob.Length - 24);
                }
            }
        }

        static byte[] Key(object passphrase)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Convert.ToString(passphrase)));
        }

        static byte[] Check(byte[] key)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(key).Take(8).ToArray();
        }
    }
}
