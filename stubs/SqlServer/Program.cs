// Stand-in for SQL Server, used by the web shop's site and tests (not a real SQL Server).
//
// A TDS 7.4 listener on 127.0.0.1 that System.Data.SqlClient (Mono 6.8) can log in to without
// encryption. It runs the T-SQL the shop sends (batches, sp_executesql calls and stored-procedure
// calls) on a temporary SQLite database: a small statement interpreter keeps the variables and
// control flow (DECLARE/SET/IF/ELSE/WHILE/EXEC/RETURN, procedures from CREATE PROCEDURE) and runs
// each SQL statement on SQLite after rewriting the T-SQL idioms the project uses (dbo., [names],
// WITH (NOLOCK), TOP n, GetDate(), DateAdd, DateDiff, IsNull, OBJECT_ID, CONVERT/CAST, …).
// At start it loads every db/*.sql file in file-name order (batches split on GO lines); each start
// begins with a fresh database.
//
// Usage: dotnet run --project stubs/SqlServer -- [--port 14330] [--db DIR]

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static string _dbPath;

        static int Main(string[] args)
        {
            int port = 14330;
            string dbDir = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--db" && i + 1 < args.Length) dbDir = args[++i];
            }
            dbDir = dbDir ?? FindDbDir();
            if (dbDir == null || !Directory.Exists(dbDir))
            {
                Console.Error.WriteLine("db directory not found (use --db DIR)");
                return 2;
            }

            RemoveStaleDbFiles();
            _dbPath = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Environment.ProcessId + ".db");
            DeleteDbFiles();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => DeleteDbFiles();
            foreach (var signal in new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT, PosixSignal.SIGHUP })
                PosixSignalRegistration.Create(signal, ctx => DeleteDbFiles());

            int errors = Load(dbDir);
            Console.WriteLine("loaded " + dbDir + (errors > 0 ? " with " + errors + " error(s)" : ""));

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var th = new Thread(() => Serve(client)) { IsBackground = true };
                th.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                using (client)
                using (var db = new Db(_dbPath))
                {
                    new Session(client.GetStream(), db).Serve();
                }
            }
            catch (IOException)
            {
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("session ended: " + e.Message);
            }
        }

        static string FindDbDir()
        {
            string cwd = Path.Combine(Directory.GetCurrentDirectory(), "db");
            if (Directory.Exists(cwd) && Directory.GetFiles(cwd, "*.sql").Length > 0) return cwd;
            // ../../db relative to the project directory (stubs/SqlServer)
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null)
            {
                if (File.Exists(Path.Combine(dir.FullName, "SqlServer.csproj")))
                {
                    string p = Path.GetFullPath(Path.Combine(dir.FullName, "..", "..", "db"));
                    if (Directory.Exists(p)) return p;
                }
                dir = dir.Parent;
            }
            return null;
        }

        /// <summary>Removes database files left by stand-in processes that are gone (killed hard).</summary>
        static void RemoveStaleDbFiles()
        {
            foreach (string f in Directory.GetFiles(Path.GetTempPath(), "sqlstandin-*.db*"))
            {
                Match m = Regex.Match(Path.GetFileName(f), @"^sqlstandin-(\d+)\.db");
                if (!m.Success || Directory.Exists("/proc/" + m.Groups[1].Value)) continue;
                try { File.Delete(f); } catch (Exception) { }
            }
        }

        static void DeleteDbFiles()
        {
            foreach (string suffix in new[] { "", "-wal", "-shm", "-journal" })
            {
                try { File.Delete(_dbPath + suffix); } catch (Exception) { }
            }
        }

        /// <summary>Runs every db/*.sql file in name order; returns the number of failed batches.</summary>
        static int Load(string dir)
        {
            int errors = 0;
            using (var db = new Db(_dbPath))
            {
                var session = new Session(Stream.Null, db);
                foreach (string file in Directory.GetFiles(dir, "*.sql").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
                {
                    string text = File.ReadAllText(file);
                    string[] lines = Regex.Split(text, "\r?\n");
                    var batch = new System.Text.StringBuilder();
                    int batchLine = 1;
                    for (int i = 0; i <= lines.Length; i++)
                    {
                        bool go = i == lines.Length || Regex.IsMatch(lines[i], @"^\s*GO\s*;?\s*$", RegexOptions.IgnoreCase);
                        if (!go)
                        {
                            batch.Append(lines[i]).Append('\n');
                            continue;
                        }
                        string sql = batch.ToString();
                        if (!string.IsNullOrWhiteSpace(sql))
                        {
                            string err = session.RunLoadBatch(sql);
                            if (err != null)
                            {
                                errors++;
                                Console.Error.WriteLine("ERROR " + Path.GetFileName(file) + " (batch at line " + batchLine + "): " + err);
                            }
                        }
                        batch.Clear();
                        batchLine = i + 2;
                    }
                }
            }
            return errors;
        }
    }
}
