/*
 * Runs the built service the way it is installed, in a private temp folder on a free loopback
 * port, and talks to it over WCF net.tcp. The constructor copies the build output and writes
 * Settings.xml. Start then launches mono-service and blocks in WaitForService until a
 * version-check call succeeds. Client opens a duplex session whose callbacks fill lists guarded by
 * locks. Dispose stops the process and deletes the folder. The static helpers run an action on a
 * dedicated thread, poll a condition with a timeout, and query this month's events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Vallator.QUANOMEX.OWLSrv.WCF;

namespace Vallator.QUANOMEX.OWLSrv.Tests
{
    /// <summary>
    /// Runs the service as users do: a copy of the build output in a temp folder, Settings.xml
    /// written first, started by mono-service (MONO_IOMAP=all), reached over net.tcp.
    /// </summary>
    public class ServiceRunner : IDisposable
    {
        /// <summary>
        /// CodeBase is a file URI, and LocalPath turns it into a file-system path before the
        /// directory part is taken.
        /// </summary>
        public static readonly string BuildDir = Path.GetDirectoryName(new Uri(typeof(SrvCore).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// The GUID in "N" format is 32 hex digits without dashes, so each runner gets its own
        /// folder and log.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "owlsrv_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The port is picked once per instance, before the constructor writes it into
        /// Settings.xml.
        /// </summary>
        public readonly int Port = FreePort();
        public string Exe => Path.Combine(Dir, "FireMonitorSrv.exe");
        public string LockFile => Path.Combine(Dir, "service.lock");
        private Process _process;

        public ServiceRunner(bool bMQTT = false)
        {
            Directory.CreateDirectory(Dir);
            // Files absent from the build output are skipped without error.
            foreach (string sFile in new[] { "FireMonitorSrv.exe", "FireMonitorSrv.exe.config", "System.Data.SQLite.dll", "System.Data.SQLite.dll.config", "Newtonsoft.Json.dll" })
            {
                if (File.Exists(Path.Combine(BuildDir, sFile)))
                    File.Copy(Path.Combine(BuildDir, sFile), Path.Combine(Dir, sFile));
            }
            // Settings.xml must exist before Start. Because DebugFile points at Dir/debug.log,
            // ReadLog can find the service's log there.
            File.WriteAllText(Path.Combine(Dir, "Settings.xml"),
                "<?xml version=\"1.0\"?>\n<SrvSettings><DebugToFile>true</DebugToFile><DebugFile>" + Dir + "/debug.log</DebugFile><Port>" + Port
                + "</Port><Language>en</Language><PoolingDeviceAV>50</PoolingDeviceAV><PoolingPanelStatus>1000</PoolingPanelStatus><PoolingDeviceStatus>120</PoolingDeviceStatus><MQTT>"
                + (bMQTT ? "true" : "false") + "</MQTT></SrvSettings>\n");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the
            // service can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int nPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return nPort;
        }

        public static ProcessStartInfo StartInfo(string sFile, string sArgs, string sDir)
        {
            ProcessStartInfo psi = new ProcessStartInfo(sFile, sArgs);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = sDir;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            // MONO_IOMAP=all is set only in the child's environment, not in the test process.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return psi;
        }

        /// <summary>Direct form: mono-service in the foreground, stopped by SIGTERM.</summary>
        public void Start()
        {
            // The lock file and the working directory both live in Dir. SCM_SERVICE is passed to
            // the service executable as its argument.
            ProcessStartInfo psi = StartInfo("mono-service", "--no-daemon -l:" + LockFile + " -d:" + Dir + " " + Exe + " SCM_SERVICE", Dir);
            // Output goes to the console instead of pipes that nothing here reads.
            psi.RedirectStandardOutput = false;
            psi.RedirectStandardError = false;
            _process = Process.Start(psi);
            WaitForService();
        }

        public void WaitForService()
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(60);
            while (true)
            {
                try
                {
                    using (Client c = Connect())
                    {
                        // Any successful call proves the service answers; the out values are
                        // ignored. After the 60-second deadline the filter no longer matches, so
                        // the last exception reaches the caller.
                        c.Srv.WVersionCheck("0.0.0.0", out string sMin, out string sVer, out bool bOK);
                        return;
                    }
                }
                catch (Exception) when (DateTime.Now < dtEnd)
                {
                    // Retrying every 500 ms gives about 120 attempts.
                    Thread.Sleep(500);
                }
            }
        }

        public void Stop()
        {
            if (_process == null)
                return;
            if (!_process.HasExited)
            {
                // SIGTERM lets mono-service stop the service normally. If it has not exited after
                // 60000 ms, Kill ends it forcibly.
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                if (!_process.WaitForExit(60000))
                    _process.Kill();
            }
            // Clearing the field makes a second Stop or a later Dispose return early.
            _process = null;
        }

        public void Dispose()
        {
            Stop();
            // Failures while deleting the folder are swallowed, so Dispose does not throw for
            // them.
            try { Directory.Delete(Dir, true); } catch { }
        }

        public string ReadLog()
        {
            // FileShare.ReadWrite allows reading while the service still has the log open for
            // writing.
            using (StreamReader sr = new StreamReader(new FileStream(Path.Combine(Dir, "debug.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return sr.ReadToEnd();
        }

        internal Client Connect()
        {
            return new Client(Port);
        }

        /// <summary>
        /// Runs the action on a thread of its own. Under Mono a WCF call leaves a completed ambient
        /// TransactionScope on the calling (pool) thread, which SQLiteConnection.Open trips over.
        /// </summary>
        public static void OnOwnThread(Action action)
        {
            Exception exception = null;
            Thread thread = new Thread(() =>
            {
                // The exception is kept in the closure. Join guarantees it has been set before the
                // check below.
                try { action(); } catch (Exception ex) { exception = ex; }
            });
            thread.Start();
            thread.Join();
            // ExceptionDispatchInfo rethrows the worker's exception with its original stack trace.
            if (exception != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }

        /// <summary>Waits until the condition holds, or fails after the timeout.</summary>
        public static void WaitUntil(Func<bool> cond, int nSeconds, string sWhat)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(nSeconds);
            // The condition is checked at least once before the deadline is tested, and then every
            // 200 ms.
            while (!cond())
            {
                if (DateTime.Now > dtEnd)
                    throw new TimeoutException("Waiting for " + sWhat);
                Thread.Sleep(200);
            }
        }

        /// <summary>Events of this month whose Description is the given resource name.</summary>
        internal static List<Event> Events(ISrvWCF srv, string sDescription)
        {
            // The filter puts sDescription inside single quotes. A null result list becomes an
            // empty one.
            srv.WQueryEvent(DateTime.Now.Year, DateTime.Now.Month, "Description='" + sDescription + "'", out List<Event> list);
            return list ?? new List<Event>();
        }
    }

    /// <summary>A client as the operator's program connects: duplex net.tcp with callbacks.</summary>
    internal class Client : ISrvWCFCallBack, IDisposable
    {
        public readonly ISrvWCF Srv;
        /// <summary>
        /// Callbacks add to these lists from WCF threads, so readers should lock the same list
        /// object.
        /// </summary>
        public readonly List<Event> NewEvents = new List<Event>();
        public readonly List<DeviceExt> DeviceInfos = new List<DeviceExt>();
        /// <summary>
        /// Entries run parallel to DeviceInfos, index for index; both are added under the
        /// DeviceInfos lock.
        /// </summary>
        public readonly List<bool> DeviceInfoParams = new List<bool>();
        private readonly DuplexChannelFactory<ISrvWCF> _factory;

        public Client(int nPort)
        {
            NetTcpBinding binding = new NetTcpBinding();
            binding.Security.Mode = SecurityMode.None;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            // Maximum sizes and quotas keep large replies, such as event lists, from being
            // rejected.
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            binding.SendTimeout = TimeSpan.FromSeconds(60);
            // Under Mono an opening session now and then waits forever for the service's preamble
            // answer; such a try is dropped and made again.
            for (int nTry = 1; ; nTry++)
            {
                // A new factory is built on each try because a failed one is aborted by Dispose.
                _factory = new DuplexChannelFactory<ISrvWCF>(new InstanceContext(this), binding, new EndpointAddress("net.tcp://localhost:" + nPort + "/OWLService"));
                Srv = _factory.CreateChannel();
                // Wait returns false after 15 seconds; a hung Open task is then left behind.
                if (System.Threading.Tasks.Task.Run(() => ((IClientChannel)Srv).Open()).Wait(TimeSpan.FromSeconds(15)))
                    return;
                Dispose();
                // With four tries of 15 seconds each, construction gives up after about a minute.
                if (nTry == 4)
                    throw new TimeoutException("Opening a session with the service");
            }
        }

        public void WCBNewEvent(Event evt)
        {
            lock (NewEvents)
                NewEvents.Add(evt);
        }

        /// <summary>
        /// Panel-reset callbacks are accepted and ignored.
        /// </summary>
        public void WCBResetPanel(Panel sc)
        {
        }

        public void WCBDeviceInfo(DeviceExt device, bool bParam)
        {
            lock (DeviceInfos)
            {
                DeviceInfos.Add(device);
                DeviceInfoParams.Add(bParam);
            }
        }

        public void Dispose()
        {
            // Abort: under Mono a graceful Close of the session waits out its whole close timeout.
            ((IClientChannel)Srv).Abort();
            // The factory is aborted after its channel.
            _factory.Abort();
        }
    }
}
