/*
 * Tests the Reporter as a separate process. Each run copies the built exe and its config into a
 * new temporary folder, with one piece of config text optionally replaced, and adds the report
 * file. The run then reads the exit code and the log the Reporter leaves in that folder. The exit
 * code is the result: an HTTP status after a post, 0 after a connectivity test, or an error code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // Runs the built GARMEREL.CC.Reporter.exe under Mono against the stand-in (stubs/start.sh).
    public class ReporterTests
    {
        /// <summary>
        /// `PostsTheReport` expects the server to return exactly this text.
        /// </summary>
        const string Report = "{\"PCName\":\"TEST-PC\",\"CompatCheckPassed\":true}";

        // Runs the Reporter from a folder of its own, with the report given (none for null) and its
        // config with one text replaced; returns the exit code and the log.
        static Tuple<int, string> Run(string args, string report = Report, string find = "", string replace = "")
        {
            // The test output folder, where the exe, its config and its referenced assemblies were
            // built.
            string built = AppDomain.CurrentDomain.BaseDirectory;
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.Copy(Path.Combine(built, "GARMEREL.CC.Reporter.exe"), Path.Combine(dir, "GARMEREL.CC.Reporter.exe"));
            string config = File.ReadAllText(Path.Combine(built, "GARMEREL.CC.Reporter.exe.config"));
            File.WriteAllText(Path.Combine(dir, "GARMEREL.CC.Reporter.exe.config"), find == "" ? config : config.Replace(find, replace));
            if (report != null) File.WriteAllText(Path.Combine(dir, "ccreport.json"), report);

            var start = new ProcessStartInfo("mono", "GARMEREL.CC.Reporter.exe " + args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            // Only the exe and config are copied, so `MONO_PATH` lets Mono resolve the other
            // assemblies from the build folder.
            start.EnvironmentVariables["MONO_PATH"] = built;
            // TEMP and the working directory both point at the per-run folder, which is where the
            // log is read from.
            start.EnvironmentVariables["TEMP"] = dir;
            // Azure Identity reads this variable as its authority host, so token requests go to
            // localhost:5443.
            start.EnvironmentVariables["AZURE_AUTHORITY_HOST"] = "https://localhost:5443/";
            using (Process process = Process.Start(start))
            {
                // Standard output is drained before waiting, because a full redirected pipe would
                // otherwise block the child and `WaitForExit` would never return.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, File.ReadAllText(Path.Combine(dir, "GARMEREL.CC.Reporter.log")));
            }
        }

        [Fact]
        public async Task PostsTheReport()
        {
            Tuple<int, string> run = Run("");
            Assert.Equal(200, run.Item1);
            // Takes the digits after "ID: " in the log; if there is no match the id is empty and
            // the GET goes to the bare report URI.
            string id = Regex.Match(run.Item2, @"ID: (\d+)").Groups[1].Value;
            Assert.Equal(Report, await new HttpClient().GetStringAsync("https://localhost:5443/api/report/" + id));
        }

        [Fact]
        public void ConnectivityTest()
        {
            Tuple<int, string> run = Run("test");
            Assert.Equal(0, run.Item1);
            Assert.Contains("Connectivity test ok", run.Item2);
        }

        [Fact]
        public void ServerConnectivityTestUsesTheServerURI()
        {
            // The search text ends in "report</value>", so it matches the report URI but not the
            // serverreport URI. The run can only succeed if "server test" uses the server URI.
            Tuple<int, string> run = Run("server test", Report, "<value>https://localhost:5443/api/report</value>", "<value>https://localhost:1/api/report</value>");
            Assert.Equal(0, run.Item1);
            Assert.Contains("Connectivity test ok", run.Item2);
        }

        // On Linux a process exit code keeps its low 8 bits, so the status 400 ends as 400 & 0xFF.
        [Theory]
        [InlineData("", null, "", "", 101)]
        [InlineData("", Report, "<value>https://localhost:5443/api/report</value>", "<value>not a uri</value>", 103)]
        [InlineData("", "not json", "", "", 400 & 0xFF)]
        [InlineData("test", Report, "<value>localhost:5443</value>", "<value>localhost:1</value>", 3)]
        public void ErrorExits(string args, string report, string find, string replace, int code)
        {
            // No ccreport.json gives 101; an unparsable report URI gives 103; a body that isn't
            // JSON gets status 400, which ends as 144; a connectivity test against an unreachable
            // port gives 3.
            Assert.Equal(code, Run(args, report, find, replace).Item1);
        }
    }
}
