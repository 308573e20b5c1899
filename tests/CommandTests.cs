/*
 * Checks the update commands end to end. Each test writes a config string of <command> entries and
 * any support files, runs it through TestPlace.RunCommands, and asserts on the returned log text
 * and on side effects. Services are set up and read back as two-line files under
 * TestPlace.Services, downloads are checked under Downloads\prod in TestPlace.BaseDirectory, and
 * database rows are read through TestPlace.Sql. The asserted lines take the form "event: message",
 * with "FAILED: " marking failures, so a run expected to be clean only checks that the word is
 * absent.
 */
namespace GarlaLix.Tests
{
    using System.IO;
    using Ionic.Zip;
    using Xunit;

    public class CommandTests
    {
        private static string Config(string body)
        {
            // Wraps the given sections in one <config> root element.
            return "<config>" + body + "</config>";
        }

        private static string Command(string type, string name, string value1 = "")
        {
            // Every command is for release type "prod" and leaves value2 empty. value1 carries the
            // argument each test passes, such as the binary path, an attempt count or a custom SQL
            // name.
            return $@"<command releasetype=""prod"" type=""{type}"" name=""{name}"" value1=""{value1}"" value2="""" />";
        }

        private static void AddService(string name, string binPath, string state)
        {
            // Line one holds the binary path and line two the state, the layout that Service reads
            // back.
            File.WriteAllText(Path.Combine(TestPlace.Services, name), binPath + "\n" + state + "\n");
        }

        private static string[] Service(string name)
        {
            string file = Path.Combine(TestPlace.Services, name);
            // null means there is no record, which the tests read as a service that was
            // uninstalled or never created.
            return File.Exists(file) ? File.ReadAllLines(file) : null;
        }

        private static string Downloaded(string name)
        {
            string folder = Path.Combine(TestPlace.BaseDirectory, "Downloads", "prod", name);
            // Creates only the parent folder of the returned path.
            // Downloaded("ApolloADC/ApolloADC.exe") makes sure Downloads\prod\ApolloADC exists so
            // the file can be written, and Downloaded("") makes sure Downloads exists and returns
            // Downloads\prod itself.
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            return folder;
        }

        [Fact]
        public void ServiceCommandsLeaveTheirStates()
        {
            string binary = Path.Combine(TestPlace.TempFolder(), "Svc.exe");
            File.WriteAllText(binary, "");
            AddService("A3", binary, "RUNNING");
            AddService("postgresql-x64-15", binary, "RUNNING");
            // ApolloADC starts with binPath "old", so the final assert can show that the reinstall
            // switched it to the downloaded copy.
            AddService("ApolloADC", "old", "RUNNING");
            Directory.CreateDirectory(Downloaded("ApolloADC"));
            File.WriteAllText(Downloaded("ApolloADC/ApolloADC.exe"), "");

            // The commands walk Svc through install, start, check, stop, final check and
            // uninstall. Svc2 is installed but never started.
            string log = TestPlace.RunCommands(Config("<customcommands>" +
                Command("installservice", "Svc", binary) + Command("startservice", "Svc", "3") +
                Command("checkservice", "Svc", "2") + Command("stopservice", "Svc", "3") +
                Command("checkservicestatusfinal", "Svc", "3") + Command("uninstallservice", "Svc") +
                Command("installservice", "Svc2", binary) + Command("restartpostgres", "PostgreSQL") +
                Command("checka3status", "A3") + Command("apolloadc", "ApolloADC") + "</customcommands>"));

            Assert.DoesNotContain("FAILED", log);
            // The final check finds Svc stopped, because stopservice ran just before, and so it
            // takes the start branch.
            Assert.Contains("checkServiceStatusFinal: Svc is STOPPED, starting it", log);
            Assert.Null(Service("Svc"));
            // A fresh install stays STOPPED until something starts it.
            Assert.Equal(new[] { binary, "STOPPED" }, Service("Svc2"));
            Assert.Contains("StopService: postgresql-x64-15 is STOPPED", log);
            // The log shows the intermediate stop, while the record shows that the restart left
            // the service running.
            Assert.Equal("RUNNING", Service("postgresql-x64-15")[1]);
            Assert.Contains("checkServiceStatus: A3 is RUNNING", log);
            // The reinstall replaced "old" with the absolute path of the downloaded copy and
            // started the service.
            Assert.Equal(new[] { Downloaded("ApolloADC/ApolloADC.exe"), "RUNNING" }, Service("ApolloADC"));
        }

        [Fact]
        public void ServiceFailuresAreLoggedAndTheRunGoesOn()
        {
            // Broken's binPath points at no file, and the test expects sc start to reply FAILED 2,
            // which ends StartService's polling at once.
            AddService("Broken", "/no/such/file.exe", "STOPPED");
            AddService("ApolloGuardian", "old", "STOPPED");
            Directory.CreateDirectory(Downloaded("ApolloGuardian"));
            // Deleting the downloaded copy sends ApolloGuardian down ReinstallFromDownload's early
            // exit.
            File.Delete(Downloaded("ApolloGuardian/ApolloGuardian.exe"));
            AddService("A3", "old", "STOPPED");

            string log = TestPlace.RunCommands(Config("<customcommands>" +
                Command("stopservice", "Missing", "2") + Command("startservice", "Broken", "2") +
                Command("apolloguardian", "ApolloGuardian") + Command("checka3status", "A3") + "</customcommands>"));

            // For a missing service, QueryState finds no state, so Report logs sc's
            // whitespace-collapsed query reply.
            Assert.Contains("StopService: FAILED: Missing: [SC] EnumQueryServicesStatus:OpenService FAILED 1060", log);
            Assert.Contains("StartService: FAILED: Broken is STOPPED, not RUNNING. [SC] StartService FAILED 2", log);
            Assert.Contains("ApolloGuardian: FAILED: No downloaded copy", log);
            // The record is unchanged because the early exit happens before any uninstall.
            Assert.Equal(new[] { "old", "STOPPED" }, Service("ApolloGuardian"));
            // checka3status queries once, so a stopped A3 fails without waiting.
            Assert.Contains("checkServiceStatus: FAILED: A3 is STOPPED, not RUNNING", log);
        }

        [Fact]
        public void DownloadsArriveAndAMissingOneFails()
        {
            // The assertions rely on files written to host.Folder being reachable under host.Url.
            using (var host = new Host())
            {
                using (var zip = new ZipFile())
                {
                    zip.AddEntry("inside.txt", "zipped");
                    zip.Save(Path.Combine(host.Folder, "update.zip"));
                }
                File.WriteAllText(Path.Combine(host.Folder, "notes.txt"), "plain");
                Directory.CreateDirectory(Path.Combine(host.Folder, "aws", "P1234"));
                File.WriteAllText(Path.Combine(host.Folder, "aws", "P1234", "Regulator.exe.config"), "regulator");
                File.WriteAllText(Path.Combine(host.Folder, "aws", "P1234", "RegulatorLite.exe.config"), "lite");
                // Deleting the target configs first means the later asserts can only pass if the
                // downloads wrote them.
                File.Delete(Path.Combine(TestPlace.BaseDirectory, "Regulator", "Regulator.exe.config"));
                File.Delete(Path.Combine(TestPlace.BaseDirectory, "RegulatorLite", "RegulatorLite.exe.config"));
                if (Directory.Exists(Downloaded("")))
                {
                    Directory.Delete(Downloaded(""), true);
                }

                // The {{0}} escapes leave a literal {0} in each url, which UpdateConfigFromAWS
                // fills with the practice code; the copies sit under aws/P1234.
                string log = TestPlace.RunCommands(Config(
                    $@"<downloads><download releasetype=""prod"" url=""{host.Url}/update.zip"" />
                        <download releasetype=""prod"" url=""{host.Url}/missing.txt"" />
                        <download releasetype=""prod"" url=""{host.Url}/notes.txt"" /></downloads>
                    <regulatorconfigaws><regulatorconfig releasetype=""prod"" url=""{host.Url}/aws/{{0}}/Regulator.exe.config"" path=""Regulator/Regulator.exe.config"" /></regulatorconfigaws>
                    <regulatorlteconfigaws><regulatorconfig releasetype=""prod"" url=""{host.Url}/aws/{{0}}/RegulatorLite.exe.config"" path=""RegulatorLite/RegulatorLite.exe.config"" /></regulatorlteconfigaws>
                    <customcommands>" + Command("downloadfiles", "files") + Command("updateregulatorconfigaws", "Regulator") +
                    Command("updateregulatorlteconfigaws", "RegulatorLite") + "</customcommands>"));

                // missing.txt fails, yet notes.txt, listed after it, still arrives, because each
                // download has its own try.
                Assert.Contains("downloadFiles: FAILED: " + host.Url + "/missing.txt", log);
                // The zip is extracted next to itself, and the archive is kept as well.
                Assert.Equal("zipped", File.ReadAllText(Downloaded("inside.txt")));
                Assert.Equal("plain", File.ReadAllText(Downloaded("notes.txt")));
                Assert.True(File.Exists(Downloaded("update.zip")));
                Assert.Equal("regulator", File.ReadAllText(Path.Combine(TestPlace.BaseDirectory, "Regulator", "Regulator.exe.config")));
                Assert.Equal("lite", File.ReadAllText(Path.Combine(TestPlace.BaseDirectory, "RegulatorLite", "RegulatorLite.exe.config")));
            }
        }

        private const string Sql = @"<customsql><sql releasetype=""prod"" name=""rename"">UPDATE clinicalsystem SET clinsysname = 'Renamed' WHERE clinsysid = @clinsysid</sql></customsql>";

        private static void SqlFiles(params string[] files)
        {
            // Recreates an empty steps table whose rows record which files ran.
            TestPlace.Sql("DROP TABLE IF EXISTS steps; CREATE TABLE steps (step text)");
            for (int i = 0; i < files.Length; i++)
            {
                // File i is written as "i.sql", the name SqlFile(i) refers to.
                File.WriteAllText(Downloaded(i + ".sql"), files[i]);
            }
        }

        private static string SqlFile(int index, string attributes = "")
        {
            return $@"<file releasetype=""prod"" name=""{index}.sql"" {attributes} />";
        }

        [Fact]
        public void SqlCommandsChangeTheDatabase()
        {
            TestPlace.AddClinicTwo();
            SqlFiles("INSERT INTO steps VALUES ('zero')", "INSERT INTO steps VALUES ('qa')", "INSERT INTO steps VALUES ('other')", "INSERT INTO steps VALUES ('three')");

            // File 1 is QA-only and this run is not QA, file 2 is for clinsysid 9 and file 3 for
            // 2. So only files 0 and 3 should run.
            string log = TestPlace.RunCommands(Config(Sql + "<pgsqlfiles>" + SqlFile(0) + SqlFile(1, @"qa=""true""") + SqlFile(2, @"clinsysid=""9""") +
                SqlFile(3, @"clinsysid=""2""") + "</pgsqlfiles><customcommands>" + Command("runcustomsqlfromxml", "Rename", "rename") +
                Command("rundownloadedpgsqlfiles", "files") + "</customcommands>"));

            Assert.DoesNotContain("FAILED", log);
            Assert.Contains("rename: 1 rows affected", log);
            Assert.Equal("Renamed", TestPlace.Sql("SELECT clinsysname FROM clinicalsystem WHERE clinsysid = 2"));
            // The expected line carries the name from before the rename.
            Assert.Contains("clinical system Clinic Two (2)", log);
            // The rows come back in storage order, which for this new table is the insert order:
            // file 0, then file 3.
            Assert.Equal("zero,three", TestPlace.Sql("SELECT string_agg(step, ',' ORDER BY ctid) FROM steps"));
        }

        [Fact]
        public void SqlFailuresRollBackAndStopTheFiles()
        {
            // File 1 inserts a row and then fails on an unknown column inside the same file.
            SqlFiles("INSERT INTO steps VALUES ('qa')", "INSERT INTO steps VALUES ('broken'); SELECT no_such_column FROM steps", "INSERT INTO steps VALUES ('after')");

            // qa: true lets the QA-only file 0 run.
            string log = TestPlace.RunCommands(Config(Sql + "<pgsqlfiles>" + SqlFile(0, @"qa=""true""") + SqlFile(1) + SqlFile(2) +
                "</pgsqlfiles><customcommands>" + Command("runcustomsqlfromxml", "Unknown", "unknown") +
                Command("rundownloadedpgsqlfiles", "files") + "</customcommands>"), qa: true);

            // A missing custom SQL name fails that command alone, and the file run still follows.
            Assert.Contains("runCustomSQLFromXML: FAILED: No custom SQL named 'unknown'", log);
            // 42703 is the SQLSTATE PostgreSQL reports for an undefined column, and it is carried
            // in the exception message.
            Assert.Contains("runDownloadedPGSQLFiles: FAILED: 1.sql: 42703", log);
            // Only "qa" remains: file 1's "broken" row was rolled back with its transaction, and
            // file 2 never ran after the break.
            Assert.Equal("qa", TestPlace.Sql("SELECT string_agg(step, ',') FROM steps"));
        }
    }
}
