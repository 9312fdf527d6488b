// Stand-in for SQL Server: one client connection, speaking the TDS messages that SqlClient sends
// (PRELOGIN, LOGIN7 with its SSPI messages, SQL batch, transaction manager request, attention).
// The SQL itself runs in SQLite; the T-SQL that SQLite lacks (IF EXISTS, server settings) is
// handled here.
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves one client connection: ReadMessage joins packets into one message, Handle dispatches
    /// it by type, TokenWriter builds the reply tokens, and Send cuts them into packets of the
    /// current size. Before a login succeeds, any message other than PRELOGIN or LOGIN7 ends the
    /// session. A successful login opens the SQLite connection that later batches and transaction
    /// requests run on, and any transaction still open is rolled back when the session ends.
    /// </summary>
    sealed class TdsSession
    {
        // Offsets and lengths big-endian: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS.
        static readonly byte[] PreloginReply =
        {
            0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
            0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF,
            0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00
        };
        static readonly Regex IfExists = new Regex(@"^\s*IF\s+EXISTS\s*\(", RegexOptions.IgnoreCase);
        // Server settings with no SQLite counterpart: accepted and logged.
        static readonly Regex ServerSetting = new Regex(@"^\s*(DBCC\s+SHRINKDATABASE|ALTER\s+DATABASE\s)|COMPATIBILITY_LEVEL|sp_dbcmptlevel", RegexOptions.IgnoreCase);

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly Dictionary<string, Login> logins;
        readonly Dictionary<string, Database> databases;
        int packetSize = 4096;
        byte packetId;
        Database database;
        SqliteConnection connection;
        SqliteTransaction transaction;
        long transactionId;

        public TdsSession(TcpClient client, Dictionary<string, Login> logins, Dictionary<string, Database> databases)
        {
            this.client = client;
            stream = client.GetStream();
            this.logins = logins;
            this.databases = databases;
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    while (ReadMessage(out byte type, out byte status, out byte[] payload))
                    {
                        // A reused pooled connection: roll back what its last user left open.
                        if ((status & 0x08) != 0)
                            EndTransaction(false);
                        if (!Handle(type, payload))
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException))
                    Console.WriteLine("session ended: {0}", e.Message);
            }
            finally
            {
                EndTransaction(false);
                connection?.Dispose();
            }
        }

        bool ReadMessage(out byte type, out byte status, out byte[] payload)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            payload = null;
            for (bool first = true; ; first = false)
            {
                if (!ReadFull(header))
                    return false;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                }
                var chunk = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(chunk))
                    return false;
                body.Write(chunk, 0, chunk.Length);
                if ((header[1] & 0x01) != 0)
                    break;
            }
            payload = body.ToArray();
            return true;
        }

        bool ReadFull(byte[] buffer)
        {
            for (int n = 0; n < buffer.Length;)
            {
                int read = stream.Read(buffer, n, buffer.Length - n);
                if (read == 0)
                    return false;
                n += read;
            }
            return true;
        }

        void Send(byte[] message)
        {
            int room = packetSize - 8;
            for (int at = 0; at < message.Length; at += room)
            {
                int n = Math.Min(room, message.Length - at);
                var packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(at + n >= message.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[5] = 0x33;
                packet[6] = ++packetId;
                Buffer.BlockCopy(message, at, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
            }
        }

        bool Handle(byte type, byte[] payload)
        {
            if (type == 0x12)
            {
                Send(PreloginReply);
                return true;
            }
            if (type == 0x10)
                return Login7(payload);
            if (connection == null)
                return false;
            var w = new TokenWriter();
            if (type == 0x01)
                Batch(payload, w);
            else if (type == 0x0E)
                TransactionRequest(payload, w);
            else if (type == 0x06)
                w.Done(0x20, 0, 0);
            else
                return false;
            Send(w.ToArray());
            return true;
        }

        bool Login7(byte[] p)
        {
            // OptionFlags2 bit 0x80 (fIntSecurity): a Windows login, whose SSPI token replaces user and password.
            bool windows = (p[25] & 0x80) != 0;
            string user = windows ? WindowsLogin(p) : Field(p, 40), name = Field(p, 68);
            var w = new TokenWriter();
            if (user == null || !logins.TryGetValue(user, out Login found) || found.Password != (windows ? null : Password(p)))
                w.Error(18456, 14, string.Format("Login failed for user '{0}'.", user), 0);
            else if (!databases.TryGetValue(name, out database))
                w.Error(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", name), 0);
            else
            {
                connection = new SqliteConnection(database.ConnectionString);
                connection.Open();
                // IS_MEMBER answers only for db_owner, from the login's DbOwner flag, and gives
                // null for every other role, where SQL Server checks any database role or Windows
                // group.
                connection.CreateFunction("IS_MEMBER", (string role) => role == "db_owner" ? (found.DbOwner ? 1 : 0) : (int?)null);
                w.EnvChange(1, TokenWriter.Varchar(database.Name), TokenWriter.Varchar(""));
                w.EnvChange(7, TokenWriter.Varbyte(TokenWriter.Collation), TokenWriter.Varbyte());
                w.LoginAck("SQL Server stand-in");
                w.EnvChange(4, TokenWriter.Varchar("8000"), TokenWriter.Varchar("4096"));
                w.Done(0, 0, 0);
                Send(w.ToArray());
                // The packet size the client asks for in LOGIN7 is ignored: the reply always sets
                // 8000 with 4096 as the old value, where SQL Server answers with the size the
                // client requested.
                packetSize = 8000;
                Console.WriteLine("login {0} to {1}", user, database.Name);
                return true;
            }
            Console.WriteLine("login refused: {0} to {1}", user, name);
            w.Done(0x02, 0, 0);
            Send(w.ToArray());
            return false;
        }

        // Negotiates with the client's SSPI tokens (the first at ibSSPI/cbSSPI, then SSPI messages, 0x11)
        // and gives the account it proved, DOMAIN\user, or null.
        string WindowsLogin(byte[] p)
        {
            byte[] token = new byte[p[80] | p[81] << 8];
            Buffer.BlockCopy(p, p[78] | p[79] << 8, token, 0, token.Length);
            using (var server = new NegotiateAuthentication(new NegotiateAuthenticationServerOptions { Package = "Negotiate" }))
            {
                while (true)
                {
                    byte[] blob = server.GetOutgoingBlob(token, out NegotiateAuthenticationStatusCode status);
                    if (status == NegotiateAuthenticationStatusCode.Completed)
                        return server.RemoteIdentity.Name;
                    if (status != NegotiateAuthenticationStatusCode.ContinueNeeded)
                    {
                        Console.WriteLine("Windows login refused: {0}", status);
                        return null;
                    }
                    var w = new TokenWriter();
                    w.Sspi(blob);
                    Send(w.ToArray());
                    if (!ReadMessage(out byte type, out _, out token) || type != 0x11)
                        return null;
                }
            }
        }

        static string Field(byte[] p, int at)
        {
            return Encoding.Unicode.GetString(p, p[at] | p[at + 1] << 8, (p[at + 2] | p[at + 3] << 8) * 2);
        }

        // LOGIN7 password: each byte XOR 0xA5, then its nibbles swapped.
        static string Password(byte[] p)
        {
            int at = p[44] | p[45] << 8;
            var clear = new byte[(p[46] | p[47] << 8) * 2];
            for (int i = 0; i < clear.Length; i++)
            {
                int x = p[at + i] ^ 0xA5;
                clear[i] = (byte)(x << 4 | x >> 4);
            }
            return Encoding.Unicode.GetString(clear);
        }

        void Batch(byte[] p, TokenWriter w)
        {
            int headers = BitConverter.ToInt32(p, 0);
            try
            {
                Execute(Encoding.Unicode.GetString(p, headers, p.Length - headers), w);
            }
            catch (Exception e) when (e is SqliteException || e is InvalidOperationException || e is OverflowException)
            {
                w.Error(50000, 16, e.Message, 1);
                w.Done(0x02, 0, 0);
            }
        }

        void Execute(string sql, TokenWriter w)
        {
            Match m = IfExists.Match(sql);
            if (m.Success)
            {
                int close = ClosingParen(sql, m.Length);
                bool exists;
                using (SqliteCommand query = Command(sql.Substring(m.Length, close - m.Length)))
                using (SqliteDataReader r = query.ExecuteReader())
                    exists = r.Read();
                if (exists)
                    Execute(sql.Substring(close + 1), w);
                else
                    w.Done(0, 0, 0);
                return;
            }
            if (ServerSetting.IsMatch(sql))
            {
                string setting = Regex.Replace(sql.Trim(), @"\s+", " ");
                Console.WriteLine("[{0}] server setting accepted: {1}", database.Name, setting.Substring(0, Math.Min(60, setting.Length)));
                w.Done(0, 0, 0);
                return;
            }
            using (SqliteCommand cmd = Command(sql))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                do
                {
                    if (r.FieldCount > 0)
                        w.ResultSet(r);
                } while (r.NextResult());
                w.Done(r.RecordsAffected >= 0 ? 0x10 : 0, 0, Math.Max(r.RecordsAffected, 0));
            }
        }

        static int ClosingParen(string sql, int from)
        {
            bool quoted = false;
            for (int i = from, depth = 1; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                    quoted = !quoted;
                else if (!quoted && sql[i] == '(')
                    depth++;
                else if (!quoted && sql[i] == ')' && --depth == 0)
                    return i;
            }
            throw new SqliteException("Incorrect syntax near 'EXISTS'.", 1);
        }

        SqliteCommand Command(string sql)
        {
            return new SqliteCommand(sql, connection, transaction);
        }

        // Transaction manager request: 5 begin, 7 commit, 8 rollback.
        void TransactionRequest(byte[] p, TokenWriter w)
        {
            int at = BitConverter.ToInt32(p, 0);
            int request = p[at] | p[at + 1] << 8;
            // Only begin, commit and rollback are acted on. Any other request is answered with
            // DONE alone, as are the isolation level and the name that a begin request carries,
            // which SQL Server would apply.
            if (request == 5)
            {
                transaction = connection.BeginTransaction();
                w.EnvChange(8, TokenWriter.Varbyte(BitConverter.GetBytes(++transactionId)), TokenWriter.Varbyte());
            }
            else if (request == 7 || request == 8)
            {
                EndTransaction(request == 7);
                w.EnvChange(request == 7 ? 9 : 10, TokenWriter.Varbyte(), TokenWriter.Varbyte(BitConverter.GetBytes(transactionId)));
            }
            w.Done(0, 0, 0);
        }

        void EndTransaction(bool commit)
        {
            if (transaction == null)
                return;
            if (commit)
                transaction.Commit();
            else
                transaction.Rollback();
            transaction.Dispose();
            transaction = null;
        }
    }

    sealed class TokenWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter w;

        public TokenWriter()
        {
            w = new BinaryWriter(buffer);
        }

        public byte[] ToArray()
        {
            w.Flush();
            return buffer.ToArray();
        }

        public static byte[] Varchar(string s)
        {
            return new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
        }

        public static byte[] Varbyte(params byte[] b)
        {
            return new[] { (byte)b.Length }.Concat(b).ToArray();
        }

        public void EnvChange(int kind, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write((byte)kind);
            w.Write(newValue);
            w.Write(oldValue);
        }

        public void LoginAck(string program)
        {
            byte[] name = Varchar(program);
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + name.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write(name);
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
        }

        public void Sspi(byte[] token)
        {
            w.Write((byte)0xED);
            w.Write((ushort)token.Length);
            w.Write(token);
        }

        public void Error(int number, byte severity, string message, int line)
        {
            byte[] text = Encoding.Unicode.GetBytes(message), server = Varchar("stand-in"), procedure = Varchar("");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + procedure.Length + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write(server);
            w.Write(procedure);
            w.Write(line);
        }

        public void Done(int status, int command, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        // Whole numbers go out as INT, everything else as NVARCHAR.
        public void ResultSet(SqliteDataReader r)
        {
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                r.GetValues(row);
                rows.Add(row);
            }
            var isInt = new bool[r.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)r.FieldCount);
            for (int i = 0; i < r.FieldCount; i++)
            {
                object first = rows.Select(row => row[i]).FirstOrDefault(v => v != DBNull.Value);
                // Only two column types are ever sent, INT and NVARCHAR, where SQL Server sends
                // each column's own type, such as bigint or datetime. The choice comes from the
                // column's first non-null value or, when every value is null, from its declared
                // type name. A whole number outside the int range makes Convert.ToInt32 throw
                // OverflowException, which Batch reports as an error.
                isInt[i] = first == null ? r.GetDataTypeName(i).ToUpperInvariant().Contains("INT") : first is long;
                w.Write(0);
                w.Write((ushort)1);
                if (isInt[i])
                    w.Write(new byte[] { 0x26, 4 });
                else
                {
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    w.Write(Collation);
                }
                w.Write(Varchar(r.GetName(i)));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (row[i] == DBNull.Value)
                        w.Write(isInt[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                    else if (isInt[i])
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(row[i]));
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(0x11, 0xC1, rows.Count);
        }
    }
}
