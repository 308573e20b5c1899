/*
 * Sets up what every test shares: when TestPlace is first touched, the repo's stubs folder goes
 * first on PATH and SC_SERVICES points at a fresh temp folder, so sc calls made by the code under
 * test resolve to stubs/sc. RunCommands drives the form's XML command runner and returns its log
 * text. Sql runs single statements against the Apollo connection string, and AddClinicTwo uses it
 * to seed clinical system 2. Host starts stubs/deliveries.py on a free loopback port, waits until
 * it accepts connections, and kills it on Dispose.
 */
using Xunit;

// The tests share the program's folder, the stand-ins' folders and the database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaLix.Tests
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Xml.Linq;
    using Npgsql;

    public static class TestPlace
    {
        /// <summary>
        /// Static initialisers run in textual order, so BaseDirectory must stay above RepoRoot,
        /// which reads it.
        /// </summary>
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string Services = TempFolder();

        /// <summary>
        /// Runs once, before the first use of any TestPlace member, so a test must reach TestPlace
        /// before anything that runs sc.
        /// </summary>
        static TestPlace()
        {
            //Common runs sc, which here is stubs/sc keeping its services in Services.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("SC_SERVICES", Services);
        }

        private static string FindRepoRoot()
        {
            var folder = new DirectoryInfo(BaseDirectory);
            // Climbs from the build output to the first ancestor holding stubs; with none, Parent
            // becomes null past the root and the loop throws NullReferenceException.
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        public static string TempFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every call makes a new, empty
            // folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garlalix-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        //Runs the config's commands for release prod through the form, as its Load handler does; returns the form's log.
        public static string RunCommands(string config, bool qa = false)
        {
            using (var form = new GarlaLixUpdate())
            {
                form.runCommandsFromXML(XDocument.Parse(config), "prod", 2, "P1234", "Clinic Two", qa);
                // The log is read from the first control's Text, so the form's log control must
                // stay at index 0.
                return form.Controls[0].Text;
            }
        }

        //The clinical system that the tests' NatCode.txt names.
        public static void AddClinicTwo()
        {
            // The upsert lets every test call this, keeping one row for id 2 instead of failing on
            // the duplicate key.
            Sql("INSERT INTO clinicalsystem VALUES (2, 'Clinic Two') ON CONFLICT (clinsysid) DO UPDATE SET clinsysname = 'Clinic Two'");
        }

        public static object Sql(string sql)
        {
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Apollo"].ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    // Returns the first column of the first row, or null when the statement gives
                    // no rows, as INSERT and DELETE do.
                    return command.ExecuteScalar();
                }
            }
        }
    }

    //stubs/deliveries.py serving a new folder on a free port.
    public sealed class Host : IDisposable
    {
        private readonly Process process;

        public Host()
        {
            // Port 0 makes the system pick a free port; the listener is stopped so the script can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            string script = Path.Combine(TestPlace.RepoRoot, "stubs", "deliveries.py");
            // Folder's initialiser runs before the constructor body, so the path already exists
            // when it is passed to the script.
            process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port} \"{Folder}\"") { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart (about 10 s); if the script never listens, the
            // constructor still returns and later requests fail.
            for (int tries = 0; tries < 100; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Folder { get; } = TestPlace.TempFolder();

        public string Url { get; }

        public void Dispose()
        {
            process.Kill();
        }
    }
}
