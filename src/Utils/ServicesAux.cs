/*
 * Command-line helpers that install, remove, start, stop and report a Windows service through a
 * WmiManagementService instance, printing each outcome to the console and, except for Status, to
 * Trace. The constructor stores that instance in a static field, so it must run before any method
 * uses it. Each service method first reads the current state and acts only from a matching state.
 * WaitToStatus turns the asynchronous service requests into bounded waits, and IsOneInstance
 * checks for another process with the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;

namespace Vallator.QUANOMEX.Utils
{
    public class ServicesAux
    {
        /// <summary>
        /// Shared by all instances and by the static WaitToStatus; each new ServicesAux replaces
        /// it.
        /// </summary>
        private static WmiManagementService ser;
        /// <summary>
        /// Milliseconds. 120000 ms is 120 s, and with 3 s polling WaitToStatus reads the state at
        /// most 41 times (at 0, 3, …, 120 s) before it gives up.
        /// </summary>
        private static int _timeOut = 120000;

        public ServicesAux()
        {
            ser = new WmiManagementService();

            ser.MachineName = "";
            ser.MachinePassword = "";
            ser.MachineUser = "";
        }

        /// <summary>
        /// Registers the entry executable as an automatically started own-process service without
        /// desktop interaction, and only when the state can be read and is None. The else branch
        /// covers a failed read and an already present service alike. lDependencies are added
        /// before the install call.
        /// </summary>
        public void Install(string serviceName, string sServiceDisplayName, List<string> lDependencies)
        {
            WmiManagementService.CurrentState currentState = WmiManagementService.CurrentState.None;

            if (ser.GetCurrentStateWMI(serviceName, out currentState) && currentState == WmiManagementService.CurrentState.None)
            {
                ser.GServiceType = System.ServiceProcess.ServiceType.Win32OwnProcess;

                ser.DesktopInteract = false;
                ser.GSStartupType = ServiceStartMode.Automatic;
                ser.GSErrorControl = WmiManagementService.ErrorControl.NotNotified;

                // Builds the path from the entry assembly's directory and name, so the service
                // runs the same executable that called Install. A path containing a space is
                // quoted so the command line keeps it as one item.
                string servicePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\" + Assembly.GetEntryAssembly().GetName().Name + ".exe";
                if (servicePath.Contains(" "))
                    servicePath = "\"" + servicePath + "\"";

                ser.AddDependencies(lDependencies);
                // SCM_SERVICE is appended after the path as the argument the service is launched
                // with.
                if (!ser.InstallServiceWMI(servicePath + " SCM_SERVICE", serviceName, sServiceDisplayName))
                {
                    System.Console.WriteLine("Service registration in SCM has failed.");
                    Trace.TraceInformation("ServicesAux.Main: Service registration in SCM has failed.");
                }
                else
                {
                    System.Console.WriteLine("Service successfully registered in SCM.");
                    Trace.TraceInformation("ServicesAux.Main: Service successfully registered in SCM.");
                }
            }
            else
            {
                System.Console.WriteLine("Unable to get current state in SCM [-i].");
                Trace.TraceInformation("ServicesAux.Main: Unable to get current state in SCM [-i].");
            }
        }

        /// <summary>
        /// Uninstalls only a registered service, then waits up to the timeout for its state to read
        /// None before printing the success message.
        /// </summary>
        public void RemoveInstall(string serviceName)
        {
            WmiManagementService.CurrentState currentState = WmiManagementService.CurrentState.None;

            if (!ser.GetCurrentStateWMI(serviceName, out currentState))
            {
                System.Console.WriteLine("Unable to get current state in SCM [-r].");
                Trace.TraceInformation("ServicesAux.Main: Unable to get current state in SCM [-r].");
            }
            else if (currentState != WmiManagementService.CurrentState.None)
            {
                if (!ser.UnInstallServiceWMI(serviceName))
                {
                    System.Console.WriteLine("Unable to unregister service from SCM.");
                    Trace.TraceInformation("ServicesAux.Main: Unable to unregister service from SCM.");
                }
                else
                {
                    WaitToStatus(WmiManagementService.CurrentState.None, serviceName);

                    System.Console.WriteLine("Service successfully unregistered from SCM.");
                    Trace.TraceInformation("ServicesAux.Main: Service successfully unregistered from SCM.");
                }
            }
            else
            {
                System.Console.WriteLine("Service is not registered in SCM.");
                Trace.TraceInformation("ServicesAux.Main: Service is not registered in SCM.");
            }
        }

        /// <summary>
        /// Polls every 3 seconds until the service reaches the given state or _timeOut runs out. It
        /// returns false on a timeout or when the state cannot be read.
        /// </summary>
        static bool WaitToStatus(WmiManagementService.CurrentState actionToWait, string serviceName)
        {
            WmiManagementService.CurrentState currentStatus = WmiManagementService.CurrentState.None;

            int indexTimeout = 0;
            while (true)
            {
                if (!ser.GetCurrentStateWMI(serviceName, out currentStatus))
                    return false;

                // Example: a state reached on the third read returns true after 6 s of sleeping.
                if (currentStatus == actionToWait)
                    break;
                else if (_timeOut <= indexTimeout)
                    return false;

                Thread.Sleep(3000);
                indexTimeout += 3000;
            }

            return true;
        }

        /// <summary>
        /// Sends a stop request only when the service is Running, then waits for Stopped; any other
        /// state, pending ones included, only prints a message. The || short-circuit skips the wait
        /// when the request itself fails.
        /// </summary>
        public void Stop(string serviceName)
        {
            WmiManagementService.CurrentState currentState = WmiManagementService.CurrentState.None;

            if (!ser.GetCurrentStateWMI(serviceName, out currentState))
            {
                System.Console.WriteLine("Unable to get current state in SCM [-stop].");
                Trace.TraceInformation("ServicesAux.Main: Unable to get current state in SCM [-stop].");
            }
            else
            {
                switch (currentState)
                {
                    case WmiManagementService.CurrentState.Running:
                        if (!ser.ServiceActionWMI(serviceName, WmiManagementService.ServiceAction.StopService) || !WaitToStatus(WmiManagementService.CurrentState.Stopped, serviceName))
                        {
                            System.Console.WriteLine("Unable to stop service in SCM.");
                            Trace.TraceInformation("ServicesAux.Main: Unable to stop service in SCM.");
                        }
                        else
                        {
                            System.Console.WriteLine("Service successfully stopped.");
                            Trace.TraceInformation("ServicesAux.Main: Service successfully stopped.");
                        }
                        break;
                    default:
                        System.Console.WriteLine("Service is not currently running.");
                        Trace.TraceInformation("ServicesAux.Main: Service is not currently running.");
                        break;
                }
            }
        }

        /// <summary>
        /// Starts only a Stopped service. With bWait false it returns right after the request and
        /// reports the start as signalled. With bWait true it also waits for Running, and a timeout
        /// counts as a failure.
        /// </summary>
        public void Start(string serviceName, bool bWait)
        {
            WmiManagementService.CurrentState currentState = WmiManagementService.CurrentState.None;

            if (!ser.GetCurrentStateWMI(serviceName, out currentState))
            {
                System.Console.WriteLine("Unable to get current state in SCM [-start].");
                Trace.TraceInformation("ServicesAux.Main: Unable to get current state in SCM [-start].");
            }
            else
            {
                switch (currentState)
                {
                    case WmiManagementService.CurrentState.Stopped:
                        if (!ser.ServiceActionWMI(serviceName, WmiManagementService.ServiceAction.StartService) || (bWait && !WaitToStatus(WmiManagementService.CurrentState.Running, serviceName)))
                        {
                            System.Console.WriteLine("Service failed to start.");
                            Trace.TraceInformation("ServicesAux.Main: Service failed to start.");
                        }
                        else
                        {
                            if (bWait)
                            {
                                System.Console.WriteLine("Service successfully started.");
                                Trace.TraceInformation("ServicesAux.Main: Service successfully started.");
                            }
                            else
                            {
                                System.Console.WriteLine("Service successfully signalized to start.");
                                Trace.TraceInformation("ServicesAux.Main: Service successfully signalized to start.");
                            }
                        }
                        break;
                    default:
                        System.Console.WriteLine("Service is not stopped.");
                        Trace.TraceInformation("ServicesAux.Main: Service is not stopped.");
                        break;
                }
            }
        }

        /// <summary>
        /// Prints the state name to the console without a Trace entry; a state not covered by these
        /// branches prints nothing.
        /// </summary>
        public void Status(string serviceName)
        {
            WmiManagementService.CurrentState currentState = WmiManagementService.CurrentState.None;

            if (!ser.GetCurrentStateWMI(serviceName, out currentState))
            {
                System.Console.WriteLine("Unable to get current state in SCM [-status].");
                Trace.TraceInformation("ServicesAux.Main: Unable to get current state in SCM [-status].");
            }
            else if (currentState == WmiManagementService.CurrentState.None)
            {
                System.Console.WriteLine("Service status in SCM: None");
            }
            else if (currentState == WmiManagementService.CurrentState.Stopped)
            {
                System.Console.WriteLine("Service status in SCM: Stopped");
            }
            else if (currentState == WmiManagementService.CurrentState.StopPending)
            {
                System.Console.WriteLine("Service status in SCM: StopPending");
            }
            else if (currentState == WmiManagementService.CurrentState.ContinuePending)
            {
                System.Console.WriteLine("Service status in SCM: ContinuePending");
            }
            else if (currentState == WmiManagementService.CurrentState.PausePending)
            {
                System.Console.WriteLine("Service status in SCM: PausePending");
            }
            else if (currentState == WmiManagementService.CurrentState.Pause)
            {
                System.Console.WriteLine("Service status in SCM: Pause");
            }
            else if (currentState == WmiManagementService.CurrentState.StartPending)
            {
                System.Console.WriteLine("Service status in SCM: StartPending");
            }
            else if (currentState == WmiManagementService.CurrentState.Running)
            {
                System.Console.WriteLine("Service status in SCM: Running");
            }
        }

        /// <summary>
        /// Returns false as soon as any other process on the machine has the same name as this one;
        /// the current process is skipped by comparing Ids.
        /// </summary>
        public static bool IsOneInstance()
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcesses();

            foreach (Process process in processes)
            {
                if (current.Id != process.Id)
                    if (current.ProcessName == process.ProcessName)
                        return false;
            }

            return true;
        }
    }
}
