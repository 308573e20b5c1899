/*
 * Tests the update run end to end and Common's steps one by one. RunGarlaLix copies the built
 * GarlaLix output into a temp folder, writes NatCode.txt and, if given, GarlaLix.xml, runs
 * GarlaLix.exe under mono and returns ApolloIMUpdate.log. The other tests call Common directly;
 * each method returns its value together with a list of messages carrying Success, ReturnToDash
 * and MessageStr. The tests rely on the row AddClinicTwo seeds and on files written into the
 * test's own base directory.
 */
namespace GarlaLix.Tests
{
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using ApolloIMUpdate_Common;
    using Xunit;

    public class UpdateRunTests
    {
        //GarlaLix.exe from a copy of its build folder, as the README starts it; returns its log.
        private static string RunGarlaLix(string config, Host host)
        {
            // Assumes the test output sits in bin/<configuration>/<framework>, so running from
            // bin/Debug/net48 picks the app's bin/Debug/net48.
            string configuration = new DirectoryInfo(TestPlace.BaseDirectory).Parent.Name;
            string build = Path.Combine(TestPlace.RepoRoot, "src", "GarlaLix", "bin", configuration, "net48");
            string folder = TestPlace.TempFolder();
            foreach (string file in Directory.GetFiles(build))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // The run stops here if the build output carries its own Npgsql.dll or
            // ApolloIMUpdate-Common.dll.
            Assert.False(File.Exists(Path.Combine(folder, "Npgsql.dll")) || File.Exists(Path.Combine(folder, "ApolloIMUpdate-Common.dll")));
            // The nat code P1234 and clinical system 2 match AddClinicTwo's row and the start of
            // the expected delivery line.
            File.WriteAllText(Path.Combine(folder, "NatCode.txt"), "P1234\n2\n");
            // A null config leaves no GarlaLix.xml, which RunWithoutConfigFails depends on;
            // otherwise HOST becomes the stub's URL.
            if (config != null)
            {
                File.WriteAllText(Path.Combine(folder, "GarlaLix.xml"), config.Replace("HOST", host.Url));
            }
            using (Process garlaLix = Process.Start(new ProcessStartInfo("mono", "GarlaLix.exe") { UseShellExecute = false, WorkingDirectory = folder }))
            {
                // Waits up to 180000 ms (3 minutes). Exit code 0 is required even when the log
                // reports FAILED.
                Assert.True(garlaLix.WaitForExit(180000));
                Assert.Equal(0, garlaLix.ExitCode);
            }
            return File.ReadAllText(Path.Combine(folder, "ApolloIMUpdate.log"));
        }

        [Fact]
        public void RunReportsTheDeliveryAndLogsSuccess()
        {
            TestPlace.AddClinicTwo();
            using (var host = new Host())
            {
                string log = RunGarlaLix(@"<config>
                  <versions><version releasetype=""prod"" number=""1.0.0"" /></versions>
                  <webreferences><webreference releasetype=""prod"" url=""HOST/Deliveries.asmx"" /></webreferences>
                </config>", host);

                Assert.Contains("getClinSysName: Clinical system: Clinic Two", log);
                Assert.Contains("checkVersion: Release type: prod", log);
                Assert.Contains("COMPLETE!: Overall result = SUCCESS", log);
                string delivery = File.ReadAllText(Path.Combine(host.Folder, "deliveries.log"));
                // The stub logs tab-separated fields: nat code, clinical system 2, the version
                // with " - GarlaLix update", true, then the run's log starting at its getNatCode
                // line.
                Assert.StartsWith("P1234\t2\t1.0.0 - GarlaLix update\ttrue\tgetNatCode: NatCode: P1234 |", delivery);
            }
        }

        [Fact]
        public void RunWithoutConfigFails()
        {
            TestPlace.AddClinicTwo();
            using (var host = new Host())
            {
                string log = RunGarlaLix(null, host);

                Assert.Contains("No root elements were found in the config", log);
                Assert.Contains("COMPLETE!: Overall result = FAILED check log", log);
            }
        }

        [Fact]
        public void IdentityFailuresGiveUnknownValues()
        {
            string natCodeFile = Path.Combine(TestPlace.BaseDirectory, "NatCode.txt");
            // With no NatCode.txt, getNatCode gives "unknown" and one failed message.
            File.Delete(natCodeFile);
            Assert.Equal("unknown", Common.getNatCode().Item1);
            Assert.False(Common.getNatCode().Item2.Single().Success);

            // A non-numeric second line keeps the nat code, but getClinSysID gives 0 with one
            // message that has ReturnToDash set and Success false.
            File.WriteAllText(natCodeFile, "P1234\nabc\n");
            Assert.Equal("P1234", Common.getNatCode().Item1);
            var clinSysID = Common.getClinSysID();
            Assert.Equal(0, clinSysID.Item1);
            Assert.True(clinSysID.Item2.Single().ReturnToDash && !clinSysID.Item2.Single().Success);

            // Deleting 999 first makes sure the lookup finds no row.
            TestPlace.Sql("DELETE FROM clinicalsystem WHERE clinsysid = 999");
            var clinSysName = Common.getClinSysName(999);
            Assert.Equal("unknown", clinSysName.Item1);
            Assert.Contains("No clinical system 999", clinSysName.Item2.Single().MessageStr);
        }

        [Fact]
        public void ConfigRulesPickTheReleaseType()
        {
            File.WriteAllText(Path.Combine(TestPlace.BaseDirectory, "Broken.xml"), "not xml");
            // Text that is not XML gives a document with a null Root plus one failed message
            // instead of an exception.
            var broken = Common.readXMLconfig("GarlaLix", "Broken");
            Assert.Null(broken.Item1.Root);
            Assert.False(broken.Item2.Single().Success);

            XDocument config = XDocument.Parse(@"<config><versions>
                <version releasetype=""dev"" number=""2.0.0"" /><version releasetype=""uat"" number=""3.0.0"" />
              </versions></config>");
            // A dev version passes only with the QA flag; without it the release type is "" with a
            // "QA team only" message. A uat version passes without it, and an unlisted version
            // gives "" with a failed message.
            Assert.Equal("dev", Common.checkVersion("2.0.0", config, true).Item1);
            var notQA = Common.checkVersion("2.0.0", config, false);
            Assert.Equal("", notQA.Item1);
            Assert.Contains("QA team only", notQA.Item2.Single().MessageStr);
            Assert.Equal("uat", Common.checkVersion("3.0.0", config, false).Item1);
            var unknown = Common.checkVersion("9.9.9", config, true);
            Assert.Equal("", unknown.Item1);
            Assert.False(unknown.Item2.Single().Success);

            // The config has no webreferences, so the lookup for uat finds nothing.
            var noWebReference = Common.getWebReference(config, "uat");
            Assert.Equal("", noWebReference.Item1);
            Assert.False(noWebReference.Item2.Single().Success);
        }

        [Fact]
        public void RefusedDeliveryIsFalse()
        {
            using (var host = new Host())
            {
                // An empty nat code gives false with a failed message and leaves no deliveries.log
                // in the host's folder.
                var refused = Common.IMKeyDeliverySuccess("", 2, "1.0.0", "message", true, host.Url + "/Deliveries.asmx");
                Assert.False(refused.Item1);
                Assert.False(refused.Item2.Single().Success);
                Assert.False(File.Exists(Path.Combine(host.Folder, "deliveries.log")));
            }
            // Port 1 on loopback is expected to have no listener; the failure comes back as false
            // with a failed message, not as an exception.
            var unreachable = Common.IMKeyDeliverySuccess("P1234", 2, "1.0.0", "message", true, "http://127.0.0.1:1/Deliveries.asmx");
            Assert.False(unreachable.Item1);
            Assert.False(unreachable.Item2.Single().Success);
        }
    }
}
