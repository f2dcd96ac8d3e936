// Stand-in for the Windows service control manager behind WMI's Win32_Service (part of the
// System.Management stand-in). Each service is a file "<Name>.service" (Key=Value lines) in one
// folder: $FIREMONITOR_SERVICES_DIR, else <temp>/services. A service runs under mono-service with
// the lock file "<Name>.lock" in that folder; while the pid in the lock file is that mono-service
// process the service is Start Pending until OnStart has returned, then Running; else Stopped.
// Methods answer the Win32_Service ReturnValue codes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace System.Management
{
    internal static class Win32ServiceProvider
    {
        internal static readonly string[] CreateParameters = { "Name", "DisplayName", "PathName", "ServiceType", "ErrorControl", "StartMode",
            "DesktopInteract", "StartName", "StartPassword", "LoadOrderGroup", "LoadOrderGroupDependencies", "ServiceDependencies" };

        private const int SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int nPid, int nSignal);

        internal static string Folder
        {
            get
            {
                string sDir = Environment.GetEnvironmentVariable("FIREMONITOR_SERVICES_DIR");
                if (string.IsNullOrEmpty(sDir))
                    sDir = Path.Combine(Path.GetTempPath(), "services");
                return Path.GetFullPath(sDir).TrimEnd('/');
            }
        }

        private static string InstanceFile(string sName)
        {
            return Folder + "/" + sName + ".service";
        }

        private static string LockFile(string sName)
        {
            return Folder + "/" + sName + ".lock";
        }

        private static bool IsValidName(string sName)
        {
            return !string.IsNullOrEmpty(sName) && sName.Length <= 256 && sName.IndexOfAny(new char[] { '/', '\\', '\n', '\0' }) < 0 && sName != "." && sName != "..";
        }

        /// <summary>
        /// The instance's properties with State, Started and ProcessId; null when not installed.
        /// </summary>
        internal static Dictionary<string, object> Read(string sName)
        {
            if (!IsValidName(sName) || !File.Exists(InstanceFile(sName)))
                return null;

            Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string sLine in File.ReadAllLines(InstanceFile(sName)))
            {
                int nEqual = sLine.IndexOf('=');
                if (nEqual > 0)
                    properties[sLine.Substring(0, nEqual)] = sLine.Substring(nEqual + 1);
            }
            bool bStarted;
            int nPid = ServicePid(sName, out bStarted);
            // A service deleted while running goes once it has stopped.
            if (nPid == 0 && properties.ContainsKey("DeletePending"))
            {
                File.Delete(InstanceFile(sName));
                return null;
            }
            properties["ProcessId"] = (uint)nPid;
            properties["Started"] = nPid != 0;
            properties["AcceptStop"] = bStarted;
            properties["State"] = nPid == 0 ? "Stopped" : bStarted ? "Running" : "Start Pending";
            return properties;
        }

        internal static uint Create(Dictionary<string, object> inParams)
        {
            string sName = inParams["Name"] as string;
            if (!IsValidName(sName))
                return 20;
            if (string.IsNullOrEmpty(inParams["PathName"] as string)
                || Array.IndexOf(new string[] { "Boot", "System", "Automatic", "Manual", "Disabled" }, inParams["StartMode"] as string ?? "Manual") < 0)
                return 21;
            if (File.Exists(InstanceFile(sName)))
                return 23;

            StringBuilder sb = new StringBuilder();
            foreach (string sParam in CreateParameters)
            {
                if (sParam == "StartPassword")
                    continue;
                object value = inParams[sParam];
                string sValue = value is string[] ? string.Join(",", (string[])value) : Convert.ToString(value);
                if (sValue.IndexOf('\n') >= 0)
                    return 21;
                sb.Append(sParam + "=" + sValue + "\n");
            }
            Directory.CreateDirectory(Folder);
            File.WriteAllText(InstanceFile(sName), sb.ToString());
            return 0;
        }

        /// <summary>
        /// Removes a stopped service; a running one is marked and goes when it stops.
        /// </summary>
        internal static uint Delete(string sName)
        {
            bool bStarted;
            if (Read(sName).ContainsKey("DeletePending"))
                return 16;
            if (ServicePid(sName, out bStarted) != 0)
                File.AppendAllText(InstanceFile(sName), "DeletePending=True\n");
            else
                File.Delete(InstanceFile(sName));
            return 0;
        }

        /// <summary>
        /// Runs PathName ("exe" args, Windows separators allowed) as
        /// MONO_IOMAP=all mono-service -l:lock -d:exe folder exe args, in a session of its own, and
        /// waits until it holds its lock file (start accepted) or has ended (failed).
        /// </summary>
        internal static uint StartService(string sName)
        {
            Dictionary<string, object> properties = Read(sName);
            if (properties.ContainsKey("DeletePending"))
                return 16;
            if ((string)properties["StartMode"] == "Disabled")
                return 14;
            string sLock = LockFile(sName);
            if (FindProcess(sLock) != 0)
                return 10;
            // A lock file left by a killed service process would make mono-service refuse to start.
            File.Delete(sLock);

            string sPathName = ((string)properties["PathName"]).Replace('\\', '/').Trim();
            string sExe, sArgs;
            if (sPathName.StartsWith("\""))
            {
                int nQuote = sPathName.IndexOf('"', 1);
                if (nQuote < 0)
                    return 9;
                sExe = sPathName.Substring(1, nQuote - 1);
                sArgs = sPathName.Substring(nQuote + 1).Trim();
            }
            else
            {
                int nSpace = sPathName.IndexOf(' ');
                sExe = nSpace < 0 ? sPathName : sPathName.Substring(0, nSpace);
                sArgs = nSpace < 0 ? "" : sPathName.Substring(nSpace + 1).Trim();
            }
            if (!File.Exists(sExe))
                return 9;

            ProcessStartInfo startInfo = new ProcessStartInfo("setsid", "mono-service \"-l:" + sLock + "\" \"-d:" + Path.GetDirectoryName(sExe) + "\" \"" + sExe + "\" " + sArgs);
            startInfo.UseShellExecute = false;
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process launcher = Process.Start(startInfo))
            {
                if (!launcher.WaitForExit(30000) || launcher.ExitCode != 0)
                    return 8;
            }

            bool bStarted;
            for (int i = 0; i < 300; i++)
            {
                if (ServicePid(sName, out bStarted) != 0)
                    return 0;
                if (FindProcess(sLock) == 0)
                    return 8;
                Thread.Sleep(100);
            }
            return 7;
        }

        /// <summary>
        /// SIGTERM (mono-service then runs OnStop) and waits up to 60 s for the process to end.
        /// </summary>
        internal static uint StopService(string sName)
        {
            bool bStarted;
            int nPid = ServicePid(sName, out bStarted);
            if (!bStarted)
                return 5;
            if (kill(nPid, SIGTERM) != 0)
                return 2;

            for (int i = 0; i < 600; i++)
            {
                if (!IsServiceProcess(nPid, LockFile(sName)))
                    return 0;
                Thread.Sleep(100);
            }
            return 7;
        }

        /// <summary>
        /// The mono-service process holding the service's lock file (0 when none), and whether it
        /// has finished OnStart: mono-service handles SIGTERM only from then on (SigCgt).
        /// </summary>
        private static int ServicePid(string sName, out bool bStarted)
        {
            string sLock = LockFile(sName);
            int nPid;
            bStarted = false;
            try
            {
                if (!int.TryParse(File.ReadAllText(sLock).Trim(), out nPid) || !IsServiceProcess(nPid, sLock))
                    return 0;
                foreach (string sLine in File.ReadAllLines("/proc/" + nPid + "/status"))
                {
                    if (sLine.StartsWith("SigCgt:"))
                        bStarted = (Convert.ToUInt64(sLine.Substring(7).Trim(), 16) & (1UL << (SIGTERM - 1))) != 0;
                }
            }
            catch (IOException)
            {
                return 0;
            }
            return nPid;
        }

        /// <summary>
        /// Whether process nPid is alive (not a zombie) and was given the lock file sLock.
        /// </summary>
        private static bool IsServiceProcess(int nPid, string sLock)
        {
            try
            {
                return File.ReadAllText("/proc/" + nPid + "/cmdline").Replace('\0', ' ').Contains("-l:" + sLock + " ");
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int FindProcess(string sLock)
        {
            foreach (string sDir in Directory.GetDirectories("/proc"))
            {
                int nPid;
                if (int.TryParse(Path.GetFileName(sDir), out nPid) && IsServiceProcess(nPid, sLock))
                    return nPid;
            }
            return 0;
        }
    }
}
