// Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 that serves the logins of
// logins.txt (SQL logins, and Windows logins checked through GSSAPI against NTLM_USER_FILE) and
// one in-memory SQLite database per seed script (seeds/NAME.sql).
// Usage: SqlServer PORT [SEED_FOLDER]
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    sealed class Login
    {
        public string Password; // null for a Windows login, which logs in only through SSPI
        public bool DbOwner;
    }

    sealed class Database
    {
        public readonly string Name;
        public readonly string ConnectionString;
        readonly SqliteConnection keeper; // keeps the shared in-memory database alive

        public Database(string name, string seedSql)
        {
            Name = name;
            // Each database lives only in memory, so its data is lost when the process exits and
            // is rebuilt from its seed script at each start, unlike SQL Server, which keeps
            // databases in files on disk.
            ConnectionString = new SqliteConnectionStringBuilder
            {
                DataSource = "sqlserver-standin-" + name,
                Mode = SqliteOpenMode.Memory,
                Cache = SqliteCacheMode.Shared
            }.ToString();
            keeper = new SqliteConnection(ConnectionString);
            keeper.Open();
            using (var cmd = keeper.CreateCommand())
            {
                // Seed scripts run through SQLite, so they must use SQLite's SQL dialect, not
                // T-SQL.
                cmd.CommandText = seedSql;
                cmd.ExecuteNonQuery();
            }
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServer PORT [SEED_FOLDER]");
                return 2;
            }
            string seeds = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seeds");

            var logins = new Dictionary<string, Login>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "logins.txt")))
            {
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 3 && !f[0].StartsWith("#"))
                    logins[f[0]] = new Login { Password = f[1] == "-" ? null : f[1], DbOwner = f[2] == "1" };
            }

            var databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.GetFiles(seeds, "*.sql"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                databases[name] = new Database(name, File.ReadAllText(file));
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, databases: {1}", port, string.Join(", ", databases.Keys));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, logins, databases).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
