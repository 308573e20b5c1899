/*
 * Gathers facts about the machine and its setup, reads an XML config keyed by product version and
 * release type, and carries out update steps: Windows service control through sc, file downloads,
 * and SQL against a PostgreSQL database. Each public method builds its own LoggingObjCollection,
 * turns its exceptions into failure entries, and returns that log either alone or paired with a
 * value in a Tuple. The release type that checkVersion returns is the key ReleaseEntries uses to
 * pick config entries for the web reference, downloads, regulator configs and SQL. The service
 * methods share the private Sc, QueryState and Report helpers and build on each other:
 * UninstallService stops first, and ReinstallFromDownload uninstalls, installs and then starts.
 * Paths resolve against the program's folder, and downloads land under Downloads\<releaseType>,
 * where the SQL files and service copies are later read from.
 */
namespace ApolloIMUpdate_Common
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using Ionic.Zip;
    using Npgsql;

    /// <summary>
    /// The update's jobs. Each member returns its log lines and never throws to the caller.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// One log line, where EventStr names the step that wrote it. ReturnToDash is true on every
        /// failure and on the success lines of getNatCode, getClinSysID, getClinSysName,
        /// getMachineName and checkVersion, and false on the other success lines.
        /// </summary>
        public class LoggingObj
        {
            public string EventStr { get; set; }
            public string MessageStr { get; set; }
            public bool Success { get; set; }
            public bool ReturnToDash { get; set; }
        }

        /// <summary>
        /// Because this is a List, one step's log can be appended to another's with AddRange.
        /// Composite steps such as UninstallService and ReinstallFromDownload use this to return
        /// the lines of the steps they call, in order.
        /// </summary>
        public class LoggingObjCollection : List<LoggingObj>
        {
            public void Add(string eventStr, string messageStr, bool success, bool returnToDash)
            {
                Add(new LoggingObj { EventStr = eventStr, MessageStr = messageStr, Success = success, ReturnToDash = returnToDash });
            }

            //A failure always goes back to the dashboard.
            public void Fail(string eventStr, string messageStr)
            {
                // The prefix is the marker the log checks search for: a message "x" is stored as
                // "FAILED: x".
                Add(eventStr, "FAILED: " + messageStr, false, true);
            }
        }

        /// <summary>
        /// NatCode.txt, the XML config, the Downloads tree and relative service paths all resolve
        /// against the folder the program runs from, not against the current working directory.
        /// </summary>
        private static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        //------------------------ Who and where we are ------------------

        public static Tuple<string, LoggingObjCollection> getNatCode()
        {
            var log = new LoggingObjCollection();
            string natCode = "unknown";
            try
            {
                // Takes the first line, trimmed. A missing or empty file throws inside the try, so
                // the method returns "unknown" together with a failure entry.
                natCode = File.ReadAllLines(Path.Combine(BaseDirectory, "NatCode.txt"))[0].Trim();
                log.Add("getNatCode", "NatCode: " + natCode, true, true);
            }
            catch (Exception ex)
            {
                log.Fail("getNatCode", "No NatCode in NatCode.txt: " + ex.Message);
            }
            return Tuple.Create(natCode, log);
        }

        public static Tuple<int, LoggingObjCollection> getClinSysID()
        {
            var log = new LoggingObjCollection();
            int clinSysID = 0;
            try
            {
                clinSysID = int.Parse(File.ReadAllLines(Path.Combine(BaseDirectory, "NatCode.txt"))[1].Trim());
                log.Add("getClinSysID", "ClinSysID: " + clinSysID, true, true);
            }
            catch (Exception ex)
            {
                log.Fail("getClinSysID", "No ClinSysID on line 2 of NatCode.txt: " + ex.Message);
            }
            return Tuple.Create(clinSysID, log);
        }

        public static Tuple<string, LoggingObjCollection> getClinSysName(int clinSysID)
        {
            var log = new LoggingObjCollection();
            string clinSysName = "unknown";
            try
            {
                // Uses the connection string's own port. The connection and the command are
                // disposed once the lookup ends.
                using (NpgsqlConnection connection = OpenApollo(null))
                using (var command = new NpgsqlCommand("SELECT clinsysname FROM clinicalsystem WHERE clinsysid = @clinsysid", connection))
                {
                    command.Parameters.AddWithValue("clinsysid", clinSysID);
                    object name = command.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches and DBNull when the row's
                    // clinsysname is null. Both count as failure and keep "unknown".
                    if (name == null || name is DBNull)
                    {
                        log.Fail("getClinSysName", "No clinical system " + clinSysID + " in the database");
                    }
                    else
                    {
                        clinSysName = (string)name;
                        log.Add("getClinSysName", "Clinical system: " + clinSysName, true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Fail("getClinSysName", ex.Message);
            }
            return Tuple.Create(clinSysName, log);
        }

        public static Tuple<string, LoggingObjCollection> getUserName()
        {
            var log = new LoggingObjCollection();
            string userName = "unknown";
            try
            {
                userName = WindowsIdentity.GetCurrent().Name;
                log.Add("getUserName", "User: " + userName, true, false);
            }
            catch (Exception ex)
            {
                log.Fail("getUserName", ex.Message);
            }
            return Tuple.Create(userName, log);
        }

        public static Tuple<string, LoggingObjCollection> getMachineName()
        {
            var log = new LoggingObjCollection();
            string machineName = "unknown";
            try
            {
                machineName = Environment.MachineName;
                log.Add("getMachineName", "Machine: " + machineName, true, true);
            }
            catch (Exception ex)
            {
                log.Fail("getMachineName", ex.Message);
            }
            return Tuple.Create(machineName, log);
        }

        public static Tuple<string, LoggingObjCollection> LogLMISessionID()
        {
            var log = new LoggingObjCollection();
            // Every call makes a new GUID, so each call yields a different ID. This method has no
            // failure path.
            string sessionID = Guid.NewGuid().ToString();
            log.Add("LogLMISessionID", "Session: " + sessionID, true, false);
            return Tuple.Create(sessionID, log);
        }

        public static Tuple<bool, LoggingObjCollection> ranAsAdmin()
        {
            var log = new LoggingObjCollection();
            bool admin = false;
            try
            {
                // Checks the current process token for the built-in Administrators role. A
                // non-admin run is only logged as a failure with false returned; nothing is
                // stopped here.
                admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                if (admin)
                {
                    log.Add("ranAsAdmin", "Running as administrator", true, false);
                }
                else
                {
                    log.Fail("ranAsAdmin", "Not running as administrator: services can't be restarted");
                }
            }
            catch (Exception ex)
            {
                log.Fail("ranAsAdmin", ex.Message);
            }
            return Tuple.Create(admin, log);
        }

        //------------------------ The config ------------------

        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string productName, string name)
        {
            var log = new LoggingObjCollection();
            XDocument config;
            // Reads <name>.xml from the program's folder, so name "Update" reads
            // BaseDirectory\Update.xml.
            string path = Path.Combine(BaseDirectory, name + ".xml");
            try
            {
                config = XDocument.Load(path);
                log.Add("readXMLconfig", productName + " read its config " + path, true, false);
            }
            catch (Exception ex)
            {
                // An empty XDocument on failure lets later lookups run and find no entries instead
                // of throwing on null.
                config = new XDocument();
                log.Fail("readXMLconfig", ex.Message);
            }
            return Tuple.Create(config, log);
        }

        public static Tuple<string, LoggingObjCollection> checkVersion(string productVersion, XDocument Config, bool QA)
        {
            var log = new LoggingObjCollection();
            string releaseType = "";
            try
            {
                // Picks the first <version> under any <versions> element whose number attribute
                // equals productVersion as a string. So "1.2" does not match "1.2.0".
                XElement version = Config.Descendants("versions").Elements("version").FirstOrDefault(v => (string)v.Attribute("number") == productVersion);
                if (version == null)
                {
                    log.Fail("checkVersion", "Version " + productVersion + " has no release type in the config");
                }
                else
                {
                    // A version element without a releasetype attribute throws here. The catch
                    // logs it and the release type stays empty.
                    string versionType = version.Attribute("releasetype").Value;
                    // With releasetype "test" and QA false, the method returns "" and logs a
                    // success line, not a failure. That empty release type then selects only
                    // config entries whose releasetype is empty. With QA true, the same version
                    // returns "test".
                    if (!QA && (versionType == "dev" || versionType == "test"))
                    {
                        log.Add("checkVersion", "Release type " + versionType + " runs for the QA team only: no commands run", true, true);
                    }
                    else
                    {
                        releaseType = versionType;
                        log.Add("checkVersion", "Release type: " + releaseType, true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Fail("checkVersion", ex.Message);
            }
            return Tuple.Create(releaseType, log);
        }

        //The config's entries under section for this release type.
        private static IEnumerable<XElement> ReleaseEntries(XDocument Config, string section, string entry, string releaseType)
        {
            // Matches releasetype exactly and case-sensitively. Entries without the attribute cast
            // to null and never match a non-null release type. Results keep document order, which
            // is the order downloads and SQL files run in.
            return Config.Descendants(section).Elements(entry).Where(e => (string)e.Attribute("releasetype") == releaseType);
        }

        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument Config, string releaseType)
        {
            var log = new LoggingObjCollection();
            string url = "";
            // Only the first matching entry is used; later ones for the same release type are
            // ignored.
            XElement webReference = ReleaseEntries(Config, "webreferences", "webreference", releaseType).FirstOrDefault();
            if (webReference == null)
            {
                log.Fail("getWebReference", "No web reference for release type '" + releaseType + "'");
            }
            else
            {
                // A missing url attribute gives null here, and the line is still logged as a
                // success.
                url = (string)webReference.Attribute("url");
                log.Add("getWebReference", "Deliveries web service: " + url, true, false);
            }
            return Tuple.Create(url, log);
        }

        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool success, string webReference)
        {
            var log = new LoggingObjCollection();
            bool delivered = false;
            try
            {
                // The values are posted as form fields. The bool is sent as lowercase "true" or
                // "false" rather than .NET's "True" or "False".
                var fields = new NameValueCollection
                {
                    { "natCode", natCode },
                    { "clinSysID", clinSysID.ToString() },
                    { "installerVersion", installerVersion },
                    { "message", message },
                    { "success", success.ToString().ToLower() },
                };
                using (var client = new WebClient())
                {
                    // The endpoint is the configured url with "/IMKeyDeliverySuccess" appended.
                    byte[] reply = client.UploadValues(webReference + "/IMKeyDeliverySuccess", fields);
                    // The reply must be XML whose root text parses as a bool, so
                    // "<boolean>true</boolean>" gives true. Any other body throws, is logged as a
                    // failure, and leaves delivered false.
                    delivered = bool.Parse(XElement.Parse(Encoding.UTF8.GetString(reply)).Value);
                }
                if (delivered)
                {
                    log.Add("IMKeyDeliverySuccess", "Delivery reported to " + webReference, true, false);
                }
                else
                {
                    log.Fail("IMKeyDeliverySuccess", webReference + " did not accept the delivery");
                }
            }
            catch (Exception ex)
            {
                log.Fail("IMKeyDeliverySuccess", ex.Message);
            }
            return Tuple.Create(delivered, log);
        }

        //------------------------ Windows services, through the sc command ------------------

        private static string Sc(string arguments)
        {
            // Runs sc.exe with no window and captures only its standard output.
            var startInfo = new ProcessStartInfo("sc", arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process process = Process.Start(startInfo))
            {
                // Reading the output to the end before WaitForExit keeps sc from blocking on a
                // full output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Collapsing each run of whitespace to one space turns sc's padded, multi-line
                // output into one line. For example, "STATE              : 4  RUNNING" becomes
                // "STATE : 4 RUNNING", the form that QueryState's and restartPostGres's patterns
                // expect.
                return Regex.Replace(output.Trim(), @"\s+", " ");
            }
        }

        //The service's state as sc query names it (RUNNING, STOPPED, ...), or null when sc can't query it.
        private static string QueryState(string serviceName, out string output)
        {
            // output carries the whole collapsed sc text, so callers can log it when no state is
            // found, for example for a service that does not exist.
            output = Sc("query " + serviceName);
            // The state word follows the numeric state code, and only the first STATE match is
            // read.
            Match state = Regex.Match(output, @"STATE : \d+ (\w+)");
            return state.Success ? state.Groups[1].Value : null;
        }

        private static void Report(LoggingObjCollection log, string eventStr, string serviceName, string state, string wanted, string scOutput)
        {
            // There are three outcomes. The wanted state logs a success. A null state logs the raw
            // query output as a failure. Any other state logs both states plus scOutput, e.g.
            // "Broken is STOPPED, not RUNNING. [SC] StartService FAILED 2".
            if (state == wanted)
            {
                log.Add(eventStr, serviceName + " is " + state, true, false);
            }
            else if (state == null)
            {
                log.Fail(eventStr, serviceName + ": " + scOutput);
            }
            else
            {
                log.Fail(eventStr, serviceName + " is " + state + ", not " + wanted + ". " + scOutput);
            }
        }

        /// <summary>
        /// attempts bounds the number of sc stop calls. A service that is already STOPPED or
        /// unknown gets no stop call, and attempts 0 only reports the current state.
        /// </summary>
        public static LoggingObjCollection StopService(string serviceName, int attempts)
        {
            var log = new LoggingObjCollection();
            try
            {
                string output, stopped = "";
                string state = QueryState(serviceName, out output);
                // Each round sends stop, waits one second and queries again. With 3 attempts, a
                // slow service gets about three seconds before its final state is reported.
                for (int attempt = 0; attempt < attempts && state != null && state != "STOPPED"; attempt++)
                {
                    stopped = Sc("stop " + serviceName);
                    Thread.Sleep(1000);
                    state = QueryState(serviceName, out output);
                }
                // On success the stop reply is not shown. A wrong state is explained by the last
                // stop reply, and a missing service by the query output.
                Report(log, "StopService", serviceName, state, "STOPPED", state == null ? output : stopped);
            }
            catch (Exception ex)
            {
                log.Fail("StopService", serviceName + ": " + ex.Message);
            }
            return log;
        }

        /// <summary>
        /// Two limits apply: attempts bounds the sc start calls, and timeoutMs bounds the polling
        /// after each call. The worst case is about attempts times timeoutMs, so 5 and 60000 give
        /// about five minutes.
        /// </summary>
        public static LoggingObjCollection StartService(string serviceName, int attempts, int timeoutMs)
        {
            var log = new LoggingObjCollection();
            try
            {
                string output, started = "";
                string state = QueryState(serviceName, out output);
                for (int attempt = 0; attempt < attempts && state != null && state != "RUNNING"; attempt++)
                {
                    started = Sc("start " + serviceName);
                    var timer = Stopwatch.StartNew();
                    // This is a do-while, so each start waits at least one second and polls at
                    // least once, even with a zero timeout. Polling ends at once when the start
                    // reply contains FAILED, and the loop moves on to the next attempt.
                    do
                    {
                        Thread.Sleep(1000);
                        state = QueryState(serviceName, out output);
                    }
                    while (state != null && state != "RUNNING" && !started.Contains("FAILED") && timer.ElapsedMilliseconds < timeoutMs);
                }
                // A null state reports the query output. Any other state reports the last sc start
                // reply.
                Report(log, "StartService", serviceName, state, "RUNNING", state == null ? output : started);
            }
            catch (Exception ex)
            {
                log.Fail("StartService", serviceName + ": " + ex.Message);
            }
            return log;
        }

        public static LoggingObjCollection checkServiceStatus(string serviceName, int attempts)
        {
            var log = new LoggingObjCollection();
            try
            {
                string output;
                string state = QueryState(serviceName, out output);
                // Counting from 1 makes attempts the total number of queries, and the method only
                // waits for RUNNING, never starts the service. So 2 gives one query, a one-second
                // sleep and a second query, and 1 gives the single query that checkA3Status relies
                // on.
                for (int attempt = 1; attempt < attempts && state != null && state != "RUNNING"; attempt++)
                {
                    Thread.Sleep(1000);
                    state = QueryState(serviceName, out output);
                }
                // scOutput is empty for a wrong state, so that failure message ends after the two
                // state names.
                Report(log, "checkServiceStatus", serviceName, state, "RUNNING", state == null ? output : "");
            }
            catch (Exception ex)
            {
                log.Fail("checkServiceStatus", serviceName + ": " + ex.Message);
            }
            return log;
        }

        public static LoggingObjCollection checkServiceStatusFinal(string serviceName, int attempts, int timeoutMs)
        {
            var log = new LoggingObjCollection();
            try
            {
                string output;
                string state = QueryState(serviceName, out output);
                // A single query decides the outcome. A missing service fails with the query
                // output and a running one succeeds, with no waiting beforehand.
                if (state == null || state == "RUNNING")
                {
                    Report(log, "checkServiceStatusFinal", serviceName, state, "RUNNING", output);
                }
                else
                {
                    // This success line comes before StartService's own lines, e.g. "Svc is
                    // STOPPED, starting it" followed by the start result.
                    log.Add("checkServiceStatusFinal", serviceName + " is " + state + ", starting it", true, false);
                    log.AddRange(StartService(serviceName, attempts, timeoutMs));
                }
            }
            catch (Exception ex)
            {
                log.Fail("checkServiceStatusFinal", serviceName + ": " + ex.Message);
            }
            return log;
        }

        public static LoggingObjCollection UninstallService(string serviceName)
        {
            // Stops the service with five attempts, and the stop's lines become the start of the
            // returned log.
            LoggingObjCollection log = StopService(serviceName, 5);
            try
            {
                // Deletes only when every stop line succeeded. A service that would not stop, or
                // does not exist, stays, and the log ends with the stop failure alone.
                if (log.All(l => l.Success))
                {
                    string output = Sc("delete " + serviceName);
                    // Success means "SUCCESS" appears in sc's reply. Any other reply is logged
                    // whole.
                    if (output.Contains("SUCCESS"))
                    {
                        log.Add("UninstallService", serviceName + " uninstalled", true, false);
                    }
                    else
                    {
                        log.Fail("UninstallService", serviceName + ": " + output);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Fail("UninstallService", serviceName + ": " + ex.Message);
            }
            return log;
        }

        //Installs the service from path (relative to the program's folder).
        public static LoggingObjCollection InstallService(string serviceName, string path)
        {
            var log = new LoggingObjCollection();
            try
            {
                // Path.Combine returns an absolute path unchanged, so this accepts relative paths
                // like "Svc\Svc.exe" as well as absolute ones such as those ReinstallFromDownload
                // passes.
                path = Path.Combine(BaseDirectory, path);
                // sc expects the space after "binPath=" and "start=". The path is quoted so any
                // spaces in it survive, and start= auto makes the service start automatically with
                // Windows.
                string output = Sc("create " + serviceName + " binPath= \"" + path + "\" start= auto");
                if (output.Contains("SUCCESS"))
                {
                    log.Add("InstallService", serviceName + " installed from " + path, true, false);
                }
                else
                {
                    log.Fail("InstallService", serviceName + ": " + output);
                }
            }
            catch (Exception ex)
            {
                log.Fail("InstallService", serviceName + ": " + ex.Message);
            }
            return log;
        }

        public static LoggingObjCollection restartPostGres()
        {
            var log = new LoggingObjCollection();
            try
            {
                // Lists every service, and the case-insensitive match takes the first name
                // starting with postgresql. "SERVICE_NAME: postgresql-x64-15 DISPLAY_NAME: ..."
                // gives "postgresql-x64-15", because \S* stops at the single space that Sc's
                // collapsing leaves after the name.
                Match service = Regex.Match(Sc("query state= all"), @"SERVICE_NAME: (postgresql\S*)", RegexOptions.IgnoreCase);
                if (!service.Success)
                {
                    log.Fail("restartPostGres", "No PostgreSQL service is installed");
                    return log;
                }
                // The start runs whatever the stop logged, with 5 attempts and up to 60 seconds of
                // polling each.
                log.AddRange(StopService(service.Groups[1].Value, 5));
                log.AddRange(StartService(service.Groups[1].Value, 5, 60000));
            }
            catch (Exception ex)
            {
                log.Fail("restartPostGres", ex.Message);
            }
            return log;
        }

        public static LoggingObjCollection checkA3Status()
        {
            // One query with no waiting, so A3 must already be running to pass.
            return checkServiceStatus("A3", 1);
        }

        public static LoggingObjCollection apolloADC(string releaseType)
        {
            return ReinstallFromDownload("ApolloADC", releaseType);
        }

        public static LoggingObjCollection apolloGuardian(string releaseType)
        {
            return ReinstallFromDownload("ApolloGuardian", releaseType);
        }

        //Reinstalls the service from the release's downloaded copy Downloads/<releaseType>/<name>/<name>.exe and starts it.
        private static LoggingObjCollection ReinstallFromDownload(string serviceName, string releaseType)
        {
            var log = new LoggingObjCollection();
            try
            {
                // For example, ApolloADC with release type "prod" reads
                // BaseDirectory\Downloads\prod\ApolloADC\ApolloADC.exe.
                string path = Path.Combine(BaseDirectory, "Downloads", releaseType, serviceName, serviceName + ".exe");
                // This is checked before the service is touched, so a missing download leaves the
                // installed service unchanged.
                if (!File.Exists(path))
                {
                    log.Fail(serviceName, "No downloaded copy at " + path + "; the installed service is left as it is");
                    return log;
                }
                string output;
                // A null state means sc does not know the service, so a first install skips the
                // uninstall.
                if (QueryState(serviceName, out output) != null)
                {
                    log.AddRange(UninstallService(serviceName));
                }
                // Install and start run whatever the uninstall logged. The absolute path passes
                // through InstallService's Path.Combine unchanged.
                log.AddRange(InstallService(serviceName, path));
                log.AddRange(StartService(serviceName, 5, 60000));
            }
            catch (Exception ex)
            {
                log.Fail(serviceName, ex.Message);
            }
            return log;
        }

        //------------------------ Downloads ------------------

        public static LoggingObjCollection downloadFiles(XDocument Config, string releaseType, string subFolder)
        {
            var log = new LoggingObjCollection();
            // Every file lands in Downloads\<releaseType>\<subFolder>. An empty subFolder is
            // dropped by Path.Combine, which puts the files directly under the release-type
            // folder.
            string folder = Path.Combine(BaseDirectory, "Downloads", releaseType, subFolder);
            List<XElement> downloads = ReleaseEntries(Config, "downloads", "download", releaseType).ToList();
            // Having no entries is logged as a success, not a failure.
            if (downloads.Count == 0)
            {
                log.Add("downloadFiles", "No downloads for release type '" + releaseType + "'", true, false);
            }
            foreach (XElement download in downloads)
            {
                string url = (string)download.Attribute("url");
                // Each download has its own try, so a failing url is logged and the later entries
                // still run.
                try
                {
                    // The folder is created inside the loop, so none appears when there are no
                    // downloads.
                    Directory.CreateDirectory(folder);
                    // The local name is the url's last path segment, so ".../update.zip" is saved
                    // as update.zip. A null or relative url throws here and fails only that entry.
                    string file = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
                    using (var client = new WebClient())
                    {
                        client.DownloadFile(url, file);
                    }
                    log.Add("downloadFiles", "Downloaded " + url + " to " + file, true, false);
                    // Archives ending in .zip, matched case-insensitively, are unpacked into the
                    // same folder, overwriting files of the same name. The .zip itself is kept.
                    if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        using (ZipFile zip = ZipFile.Read(file))
                        {
                            zip.ExtractAll(folder, ExtractExistingFileAction.OverwriteSilently);
                        }
                        log.Add("downloadFiles", "Extracted " + file, true, false);
                    }
                }
                catch (Exception ex)
                {
                    log.Fail("downloadFiles", url + ": " + ex.Message);
                }
            }
            return log;
        }

        public static LoggingObjCollection updateRegulatorConfigAWS(XDocument Config, string releaseType, string practiceCode)
        {
            // The two regulator updates differ only in the config section they read and the event
            // name they log under.
            return UpdateConfigFromAWS(Config, "regulatorconfigaws", releaseType, practiceCode, "updateRegulatorConfigAWS");
        }

        public static LoggingObjCollection updateRegulatorLteConfigAWS(XDocument Config, string releaseType, string practiceCode)
        {
            return UpdateConfigFromAWS(Config, "regulatorlteconfigaws", releaseType, practiceCode, "updateRegulatorLteConfigAWS");
        }

        //Fetches the practice's copy of the release's regulatorconfig under section over the file at its path.
        private static LoggingObjCollection UpdateConfigFromAWS(XDocument Config, string section, string releaseType, string practiceCode, string eventStr)
        {
            var log = new LoggingObjCollection();
            try
            {
                XElement entry = ReleaseEntries(Config, section, "regulatorconfig", releaseType).FirstOrDefault();
                if (entry == null)
                {
                    log.Fail(eventStr, "No " + section + " entry for release type '" + releaseType + "'");
                    return log;
                }
                // The url attribute is a format string in which "{0}" becomes practiceCode.
                // ".../aws/{0}/Regulator.exe.config" with "P1234" gives
                // ".../aws/P1234/Regulator.exe.config". A missing url throws and is logged.
                string url = string.Format((string)entry.Attribute("url"), practiceCode);
                // The target path is relative to the program's folder. Its directory is created
                // first, and DownloadFile overwrites any existing file.
                string path = Path.Combine(BaseDirectory, (string)entry.Attribute("path"));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var client = new WebClient())
                {
                    client.DownloadFile(url, path);
                }
                log.Add(eventStr, "Updated " + path + " from " + url, true, false);
            }
            catch (Exception ex)
            {
                log.Fail(eventStr, ex.Message);
            }
            return log;
        }

        //------------------------ SQL on the Apollo database ------------------

        private static NpgsqlConnection OpenApollo(int? port)
        {
            // Reads the "Apollo" connection string from the application's configuration. A missing
            // entry throws to the caller's catch.
            var builder = new NpgsqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["Apollo"].ConnectionString);
            // A port, when given, overrides only the port in that connection string.
            if (port.HasValue)
            {
                builder.Port = port.Value;
            }
            var connection = new NpgsqlConnection(builder.ConnectionString);
            // The connection is returned already open, and the caller owns it and disposes it.
            connection.Open();
            return connection;
        }

        public static LoggingObjCollection runCustomSQLFromXML(XDocument Config, string releaseType, string name, int clinSysID)
        {
            var log = new LoggingObjCollection();
            try
            {
                // Takes the first entry for the release type whose name matches exactly and
                // case-sensitively, so "rename" matches but "Rename" does not.
                XElement sql = ReleaseEntries(Config, "customsql", "sql", releaseType).FirstOrDefault(e => (string)e.Attribute("name") == name);
                if (sql == null)
                {
                    log.Fail("runCustomSQLFromXML", "No custom SQL named '" + name + "' for release type '" + releaseType + "'");
                    return log;
                }
                using (NpgsqlConnection connection = OpenApollo(null))
                using (var command = new NpgsqlCommand(sql.Value, connection))
                {
                    // clinsysid is always bound, so the SQL text may refer to @clinsysid. The
                    // returned count is the number of affected rows; an UPDATE of one clinic logs
                    // "1 rows affected".
                    command.Parameters.AddWithValue("clinsysid", clinSysID);
                    log.Add("runCustomSQLFromXML", name + ": " + command.ExecuteNonQuery() + " rows affected", true, false);
                }
            }
            catch (Exception ex)
            {
                log.Fail("runCustomSQLFromXML", name + ": " + ex.Message);
            }
            return log;
        }

        public static LoggingObjCollection runDownloadedPGSQLFiles(XDocument Config, string releaseType, string clinSysName, int clinSysID, bool QA, int port)
        {
            var log = new LoggingObjCollection();
            try
            {
                // clinSysName is used only in this line; the filtering uses clinSysID.
                log.Add("runDownloadedPGSQLFiles", "Running the SQL files for clinical system " + clinSysName + " (" + clinSysID + ")", true, false);
                // One connection, on the given port, serves every file in turn.
                using (NpgsqlConnection connection = OpenApollo(port))
                {
                    // Files run in config order and are read from Downloads\<releaseType>\<name>,
                    // without a subfolder.
                    foreach (XElement file in ReleaseEntries(Config, "pgsqlfiles", "file", releaseType))
                    {
                        string name = (string)file.Attribute("name");
                        // A file tagged with another clinsysid is skipped, e.g. clinsysid="9" when
                        // clinSysID is 2. A value that is not an integer throws outside the
                        // per-file try, so the outer catch logs it and no further files run.
                        if (file.Attribute("clinsysid") != null && (int)file.Attribute("clinsysid") != clinSysID)
                        {
                            log.Add("runDownloadedPGSQLFiles", "Skipped " + name + ": it is for clinical system " + (string)file.Attribute("clinsysid"), true, false);
                            continue;
                        }
                        // Files with qa="true" run only when QA is set. Files with any other
                        // value, or no qa attribute, run for everyone.
                        if ((string)file.Attribute("qa") == "true" && !QA)
                        {
                            log.Add("runDownloadedPGSQLFiles", "Skipped " + name + ": it is for the QA team", true, false);
                            continue;
                        }
                        try
                        {
                            string sql = File.ReadAllText(Path.Combine(BaseDirectory, "Downloads", releaseType, name));
                            // Each file runs in its own transaction. If ExecuteNonQuery throws,
                            // Commit is skipped and disposing the transaction rolls back that
                            // file's changes, while earlier files stay committed.
                            using (NpgsqlTransaction transaction = connection.BeginTransaction())
                            using (var command = new NpgsqlCommand(sql, connection, transaction))
                            {
                                command.ExecuteNonQuery();
                                transaction.Commit();
                            }
                            log.Add("runDownloadedPGSQLFiles", "Ran " + name, true, false);
                        }
                        catch (Exception ex)
                        {
                            log.Fail("runDownloadedPGSQLFiles", name + ": " + ex.Message + "; the files after it don't run");
                            // After a failure the loop ends, so no later file runs.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Fail("runDownloadedPGSQLFiles", ex.Message);
            }
            return log;
        }
    }
}
