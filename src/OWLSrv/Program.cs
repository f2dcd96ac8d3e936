/*
 * Runs either as a Windows service host or as a command-line tool that controls that service. The
 * first argument selects an action: install, remove, stop, start with or without waiting, or show
 * status. The exact value "SCM_SERVICE" runs ServiceCore under the service control manager, and
 * any other argument prints help. A domain-wide unhandled-exception handler is registered before
 * any of this. If the process has lived more than five seconds, the handler relaunches the
 * executable with -start_no_wait and kills the current process. ServiceCore forwards service start
 * and stop to one shared SrvCore.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.ServiceProcess;
using System.ServiceProcess.Design;

namespace Vallator.QUANOMEX.OWLSrv
{
    class Program
    {
        static string _sSrvName = "FireMonitorSrv";
        static string _sSrvDisplayName = "Fire Monitor";

        /// <summary>
        /// Read only by the crash handler, to decide whether a restart is allowed.
        /// </summary>
        static DateTime _dtAppStart;

        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
        static void Main(string[] args)
        {
            // Taken first, so the handler's five-second window counts from process entry.
            _dtAppStart = DateTime.Now;

            // Registered before argument dispatch, so faults in any command, including the service
            // run, reach the handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            if (args.Length > 0)
            {
                Utils.ServicesAux servAux = new Utils.ServicesAux();

                // Options are lowered before comparing, so "-I" installs. "SCM_SERVICE" below is
                // compared exactly, so "scm_service" falls through to help.
                if (args[0].ToLower() == "-i")
                {
                    List<string> lk = new List<string>();

                    servAux.Install(_sSrvName, _sSrvDisplayName, lk);
                }
                else if (args[0].ToLower() == "-r")
                {
                    servAux.RemoveInstall(_sSrvName);
                }
                else if (args[0].ToLower() == "-stop")
                {
                    servAux.Stop(_sSrvName);
                }
                else if (args[0].ToLower() == "-start")
                {
                    // -start and -start_no_wait call the same Start and differ only in the boolean
                    // second argument.
                    servAux.Start(_sSrvName, true);
                }
                else if (args[0].ToLower() == "-start_no_wait")
                {
                    servAux.Start(_sSrvName, false);
                }
                else if (args[0].ToLower() == "-status")
                {
                    servAux.Status(_sSrvName);
                }
                else if (args[0].ToString() == "SCM_SERVICE")
                {
                    ServiceBase[] ServicesToRun;
                    ServicesToRun = new ServiceBase[] { new ServiceCore() };
                    // ServiceBase.Run blocks until the service control manager stops the hosted
                    // services.
                    ServiceBase.Run(ServicesToRun);
                }
                else
                {
                    // Reached by "?" and by any unrecognized argument. The help does not list
                    // -start_no_wait or SCM_SERVICE.
                    Console.WriteLine("\nFireMonitorSrv Help\n");
                    Console.WriteLine("FireMonitorSrv [-i] [-r] [-start] [-stop] [-status] [?]\n");
                    Console.WriteLine("-i          Installs service");
                    Console.WriteLine("-r          Removes service");
                    Console.WriteLine("-start      Starts service");
                    Console.WriteLine("-stop       Stops service");
                    Console.WriteLine("-status     Displays the service status");
                    Console.WriteLine("?           Help");
                }
            }
            else
            {
                Console.WriteLine("\nFireMonitorSrv Help\n");
                Console.WriteLine("FireMonitorSrv [-i] [-r] [-start] [-stop] [-status] [?]\n");
                Console.WriteLine("-i          Installs service");
                Console.WriteLine("-r          Removes service");
                Console.WriteLine("-start      Starts service");
                Console.WriteLine("-stop       Stops service");
                Console.WriteLine("-status     Displays the service status");
                Console.WriteLine("?           Help");
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Example: a crash 3 seconds after start gives false, so the fault is only logged and
            // the process ends through the runtime's normal unhandled-exception path. A crash at 6
            // seconds gives true.
            bool restart = DateTime.Now.Subtract(_dtAppStart).TotalSeconds > 5;

            System.Diagnostics.Trace.TraceInformation("OWLSrv::CurrentDomain_UnhandledException. Restart: " + restart.ToString());
            System.Diagnostics.Trace.TraceInformation("OWLSrv::CurrentDomain_UnhandledException. UnhandledExceptionEventArgs: " + e.ExceptionObject?.ToString());

            if (restart)
            {
                try
                {
                    // Element 0 of the command line is this program's own path. Relaunching it
                    // with -start_no_wait asks the control path to start the service again.
                    Process.Start(Environment.GetCommandLineArgs()[0], "-start_no_wait");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError("OWLSrv::CurrentDomain_UnhandledException. FatalError Exception = " + ex.StackTrace);
                }

                // Runs even when the relaunch failed, so the faulted instance always ends here
                // once a restart was chosen.
                Process.GetCurrentProcess().Kill();
            }
        }
    }


    /// <summary>
    /// Service wrapper that delegates all work to the static SrvCore.
    /// </summary>
    class ServiceCore : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Static, so every ServiceCore instance in the process shares one core.
        /// </summary>
        static SrvCore _core = new SrvCore();
        private System.ComponentModel.IContainer components = null;

        public ServiceCore()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Throwing from OnStart makes the service control manager report a failed start.
            // AutoLog is turned off first so the automatic event-log entry is not written. The
            // core is stopped before the throw so that partial start-up is undone.
            if (_core.Start() == false)
            {
                this.AutoLog = false;
                _core.Stop();
                throw new Exception("OnStart - Fail");
            }
        }

        protected override void OnStop()
        {
            _core.Stop();
        }

        /// <summary>
        /// Standard designer disposal of the component container, followed by the base service
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "ServiceCore";
        }
    }
}
