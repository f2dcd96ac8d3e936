using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;

namespace Vallator.QUANOMEX.Utils
{
    /// <summary>
    /// Registers, removes, starts, stops and reads services through the WMI class Win32_Service,
    /// on this machine (MachineName empty) or on MachineName with MachineUser / MachinePassword.
    /// The G* properties and AddDependencies describe the service the next InstallServiceWMI creates.
    /// </summary>
    public class WmiManagementService
    {
        /// <summary>
        /// Win32_Service.State, plus None for a service that is not installed.
        /// </summary>
        public enum CurrentState
        {
            None,
            Stopped,
            StartPending,
            StopPending,
            Running,
            ContinuePending,
            PausePending,
            Pause
        }

        /// <summary>
        /// Win32_Service.ErrorControl: how a failed start is reported.
        /// </summary>
        public enum ErrorControl : byte
        {
            NotNotified = 0,
            UserNotified = 1,
            SystemRestartedWithLastKnownGood = 2,
            SystemAttemptsStartWithGoodConfiguration = 3
        }

        /// <summary>
        /// The Win32_Service method each action invokes (same name).
        /// </summary>
        public enum ServiceAction
        {
            StartService,
            StopService
        }

        private List<string> _lDependencies = new List<string>();

        public string MachineName { get; set; } = "";
        public string MachineUser { get; set; } = "";
        public string MachinePassword { get; set; } = "";

        public ServiceType GServiceType { get; set; } = ServiceType.Win32OwnProcess;
        public bool DesktopInteract { get; set; } = false;
        public ServiceStartMode GSStartupType { get; set; } = ServiceStartMode.Manual;
        public ErrorControl GSErrorControl { get; set; } = ErrorControl.UserNotified;

        /// <summary>
        /// Services that must run before the next installed one (Win32_Service ServiceDependencies).
        /// </summary>
        public void AddDependencies(List<string> lDependencies)
        {
            if (lDependencies != null)
                _lDependencies.AddRange(lDependencies);
        }

        /// <summary>
        /// True with the state read, or with None when no such service is installed. False when WMI
        /// cannot be reached or the state is unknown.
        /// </summary>
        public bool GetCurrentStateWMI(string sName, out CurrentState state)
        {
            state = CurrentState.None;
            try
            {
                string sState = GetService(sName)["State"].ToString();
                switch (sState)
                {
                    case "Stopped": state = CurrentState.Stopped; break;
                    case "Start Pending": state = CurrentState.StartPending; break;
                    case "Stop Pending": state = CurrentState.StopPending; break;
                    case "Running": state = CurrentState.Running; break;
                    case "Continue Pending": state = CurrentState.ContinuePending; break;
                    case "Pause Pending": state = CurrentState.PausePending; break;
                    case "Paused": state = CurrentState.Pause; break;
                    default:
                        Trace.TraceError("WmiManagementService.GetCurrentStateWMI(" + sName + "): state " + sState);
                        return false;
                }
                return true;
            }
            catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotFound)
            {
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError("WmiManagementService.GetCurrentStateWMI(" + sName + "): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the service (Win32_Service.Create) running sPathName as LocalSystem.
        /// </summary>
        public bool InstallServiceWMI(string sPathName, string sName, string sDisplayName)
        {
            try
            {
                ManagementClass services = new ManagementClass(Connect(), new ManagementPath("Win32_Service"), null);
                ManagementBaseObject inParams = services.GetMethodParameters("Create");

                inParams["Name"] = sName;
                inParams["DisplayName"] = sDisplayName;
                inParams["PathName"] = sPathName;
                inParams["ServiceType"] = (byte)GServiceType;
                inParams["ErrorControl"] = (byte)GSErrorControl;
                inParams["StartMode"] = GSStartupType.ToString();
                inParams["DesktopInteract"] = DesktopInteract;
                inParams["StartName"] = null;
                inParams["StartPassword"] = null;
                inParams["LoadOrderGroup"] = null;
                inParams["LoadOrderGroupDependencies"] = null;
                inParams["ServiceDependencies"] = _lDependencies.ToArray();

                return Succeeded("Create", sName, services.InvokeMethod("Create", inParams, null));
            }
            catch (Exception ex)
            {
                Trace.TraceError("WmiManagementService.InstallServiceWMI(" + sName + "): " + ex.Message);
                return false;
            }
        }

        public bool UnInstallServiceWMI(string sName)
        {
            return Invoke(sName, "Delete");
        }

        public bool ServiceActionWMI(string sName, ServiceAction action)
        {
            return Invoke(sName, action.ToString());
        }

        private bool Invoke(string sName, string sMethod)
        {
            try
            {
                return Succeeded(sMethod, sName, GetService(sName).InvokeMethod(sMethod, null, null));
            }
            catch (Exception ex)
            {
                Trace.TraceError("WmiManagementService." + sMethod + "(" + sName + "): " + ex.Message);
                return false;
            }
        }

        private static bool Succeeded(string sMethod, string sName, ManagementBaseObject outParams)
        {
            uint nReturn = Convert.ToUInt32(outParams["ReturnValue"]);
            if (nReturn != 0)
                Trace.TraceError("WmiManagementService." + sMethod + "(" + sName + "): ReturnValue " + nReturn);
            return nReturn == 0;
        }

        /// <summary>
        /// The Win32_Service instance; ManagementException NotFound when it is not installed.
        /// </summary>
        private ManagementObject GetService(string sName)
        {
            string sKey = sName.Replace("\\", "\\\\").Replace("\"", "\\\"");
            ManagementObject service = new ManagementObject(Connect(), new ManagementPath("Win32_Service.Name=\"" + sKey + "\""), null);
            service.Get();
            return service;
        }

        private ManagementScope Connect()
        {
            ConnectionOptions options = new ConnectionOptions();
            // Credentials only go with a remote machine: WMI refuses them for a local connection.
            if (!string.IsNullOrEmpty(MachineName) && !string.IsNullOrEmpty(MachineUser))
            {
                options.Username = MachineUser;
                options.Password = MachinePassword;
            }

            ManagementScope scope = new ManagementScope(@"\\" + (string.IsNullOrEmpty(MachineName) ? "." : MachineName) + @"\root\cimv2", options);
            scope.Connect();
            return scope;
        }
    }
}
