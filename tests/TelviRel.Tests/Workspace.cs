using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using TrainingServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviRel.Tests
{
    /// <summary>
    /// A host installation in a new folder, made the working folder: the repository's Data files,
    /// Temp and TrainingManager, and the stand-in training server on the configured port.
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        public static readonly string Repo = findRepo();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "telvirel-" + Guid.NewGuid().ToString("N"));
        public readonly string DataFile;
        public readonly TrainingServer Server;
        private readonly string previous = Directory.GetCurrentDirectory();

        public Workspace(bool startServer = true)
        {
            foreach (string dir in new[] { "Data/xsl", "Data/Socrates", "Temp", "TrainingManager" })
                Directory.CreateDirectory(Path.Combine(Folder, dir));
            foreach (string file in new[] { "socrates.xml", "socrates.json", "socrates.sql" })
                File.Copy(Path.Combine(Repo, "Data", file), Path.Combine(Folder, "Data", file));
            foreach (string file in Directory.GetFiles(Path.Combine(Repo, "Data", "xsl")))
                File.Copy(file, Path.Combine(Folder, "Data", "xsl", Path.GetFileName(file)));
            DataFile = Path.Combine(Folder, "server-data.xml");
            File.Copy(Path.Combine(Repo, "stubs", "TrainingServer", "data.xml"), DataFile);
            Directory.SetCurrentDirectory(Folder);
            Server = new TrainingServer(8085, DataFile);
            if (startServer) Server.Start();
        }

        /// <summary>The first column of the first row of sql on the plug-in's database, with @value bound.</summary>
        public string Scalar(string sql, object value = null)
        {
            new SMKCOM.database().connectDatabase();
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(Folder, "Data", "socrates.db") + ";Journal Mode=WAL"))
            using (SqliteCommand command = new SqliteCommand(sql, conn))
            {
                command.Parameters.AddWithValue("@value", value);
                conn.Open();
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        /// <summary>How many lines of the plug-in's log hold this text.</summary>
        public int Logged(string text)
        {
            string log = Path.Combine(Folder, "Logs", "socratesSOAP.log");
            if (!File.Exists(log)) return 0;
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Count(line => line.Contains(text));
        }

        /// <summary>Waits until the background work of the n-th initial login has stored its vehicles.</summary>
        public void WaitForBackgroundWork(int n)
        {
            WaitFor(() => Logged("Vehiculos guardados en la base de datos") >= n);
        }

        /// <summary>How many requests the server received at this path and SOAPAction holding this text.</summary>
        public int Received(string start, string text = "")
        {
            lock (Server.Requests) return Server.Requests.FindAll(r => r.StartsWith(start) && r.Contains(text)).Count;
        }

        /// <summary>Waits for background work to show its effect; fails the test after 30 s.</summary>
        public static void WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out waiting for background work");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.SetCurrentDirectory(previous);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        private static string findRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Data", "socrates.xml"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }
}
