/*
 * Runs the service executable under mono as a separate process for each command-line switch and
 * checks its printed text, its lock file and its monthly event database. Each Run points the
 * service at a per-instance services folder through FIREMONITOR_SERVICES_DIR and puts the
 * stubs/bin folder first on PATH. The lifecycle test depends on its steps running in order, since
 * each status check expects the state the previous switch left behind. Dispose always stops and
 * removes the service, so a failed assertion does not leave a registration behind.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Vallator.QUANOMEX.OWLSrv.WCF;
using Xunit;

namespace Vallator.QUANOMEX.OWLSrv.Tests
{
    /// <summary>
    /// The command line as users run it: mono FireMonitorSrv.exe -i / -start / -status / -stop / -r,
    /// with the stand-ins of stubs/bin on PATH and MONO_IOMAP=all.
    /// </summary>
    public class CommandLineTests : IDisposable
    {
        private readonly ServiceRunner _runner = new ServiceRunner();
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own
        /// services folder; it is not created here, only deleted in Dispose.
        /// </summary>
        private readonly string _sServicesDir = Path.Combine(Path.GetTempPath(), "owlservices_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Stop comes before remove and the output is ignored, so this also runs after a test
            // that already stopped and removed the service.
            Run("-stop");
            Run("-r");
            _runner.Dispose();
            try { Directory.Delete(_sServicesDir, true); } catch { }
        }

        private static string StubsBin()
        {
            string sDir = ServiceRunner.BuildDir;
            // Walks up from the build folder until stubs/bin/cmd.exe is found; if it is never
            // found, GetDirectoryName reaches null at the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(sDir, "stubs", "bin", "cmd.exe")))
                sDir = Path.GetDirectoryName(sDir);
            return Path.Combine(sDir, "stubs", "bin");
        }

        private string Run(string sArg)
        {
            ProcessStartInfo psi = ServiceRunner.StartInfo("mono", "FireMonitorSrv.exe " + sArg, _runner.Dir);
            psi.EnvironmentVariables["FIREMONITOR_SERVICES_DIR"] = _sServicesDir;
            // The colon is the Unix PATH separator, and prepending puts the stubs ahead of the
            // system's own commands.
            psi.EnvironmentVariables["PATH"] = StubsBin() + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(psi))
            {
                // Closing stdin gives the child end-of-input, so it cannot block waiting for input
                // from the test.
                p.StandardInput.Close();
                // Output is read to the end before waiting so the child cannot stall on a full
                // pipe buffer.
                string sOut = p.StandardOutput.ReadToEnd();
                // 120000 ms is two minutes; the argument becomes the failure message.
                Assert.True(p.WaitForExit(120000), sArg);
                return sOut;
            }
        }

        private string LockPid()
        {
            string sLock = Path.Combine(_sServicesDir, "FireMonitorSrv.lock");
            // An empty string means no lock file, which the restart check treats as "not yet
            // running".
            return File.Exists(sLock) ? File.ReadAllText(sLock).Trim() : "";
        }

        private int CountEvents(string sDescription)
        {
            int nCount = 0;
            ServiceRunner.OnOwnThread(() => nCount = CountEventsInDataBase(sDescription));
            return nCount;
        }

        private int CountEventsInDataBase(string sDescription)
        {
            // The name is built from the current year and a two-digit month, for example March
            // 2026 gives FMDataDB_202603.dat.
            string sDB = Path.Combine(_runner.Dir, string.Format("FMDataDB_{0}{1:00}.dat", DateTime.Now.Year, DateTime.Now.Month));
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + sDB + ""))
            {
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM Event WHERE Description=@d", conn);
                cmd.Parameters.AddWithValue("@d", sDescription);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void NoOrUnknownArgumentPrintsHelp()
        {
            // Both an empty argument and "?" print the usage text.
            Assert.Contains("FireMonitorSrv [-i] [-r] [-start] [-stop] [-status] [?]", Run(""));
            Assert.Contains("-status     Displays the service status", Run("?"));
        }

        [Fact]
        public void InstallStartRestartStopRemove()
        {
            Assert.Contains("Service status in SCM: None", Run("-status"));
            Assert.Contains("Service successfully registered in SCM.", Run("-i"));
            Assert.Contains("Service status in SCM: Stopped", Run("-status"));
            // A second -i on an already registered service prints this error and leaves it
            // Stopped.
            Assert.Contains("Unable to get current state in SCM [-i].", Run("-i"));
            Assert.Contains("Service status in SCM: Stopped", Run("-status"));

            // The output of -start is not checked; the following -status confirms the result.
            Run("-start");
            Assert.Contains("Service status in SCM: Running", Run("-status"));
            _runner.WaitForService();
            foreach (string sFile in new[] { "Settings.xml", "FMConfigDB.dat", "debug.log", string.Format("FMDataDB_{0}{1:00}.dat", DateTime.Now.Year, DateTime.Now.Month) })
                Assert.True(File.Exists(Path.Combine(_runner.Dir, sFile)), sFile);
            using (Client c = _runner.Connect())
            {
                Assert.Single(ServiceRunner.Events(c.Srv, "SrvCore_ServiceStarted"));
                c.Srv.WVersionCheck("9.0.0.0", out string sMin, out string sVersion, out bool bOK);
                Assert.True(bOK);
                // The pid is taken before the stop request so that a new, different pid in the
                // lock file shows the service came back.
                string sPid = LockPid();
                Assert.Equal(CommunicationResult.Ok, c.Srv.WServiceControlStop(true));
                ServiceRunner.WaitUntil(() => LockPid() != "" && LockPid() != sPid, 120, "the restarted service");
            }
            ServiceRunner.WaitUntil(() => Run("-status").Contains("Service status in SCM: Running"), 120, "Running after the restart");
            _runner.WaitForService();
            // The restart adds a second start event and its stop adds one stop event; -stop below
            // brings stop events to two.
            ServiceRunner.WaitUntil(() => CountEvents("SrvCore_ServiceStarted") == 2, 30, "the second start event");
            Assert.Equal(1, CountEvents("SrvCore_ServiceStopped"));

            Run("-stop");
            Assert.Contains("Service status in SCM: Stopped", Run("-status"));
            Assert.Equal(2, CountEvents("SrvCore_ServiceStopped"));

            Run("-r");
            Assert.Contains("Service status in SCM: None", Run("-status"));
        }
    }
}
