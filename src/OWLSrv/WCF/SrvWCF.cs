/*
 * Exposes the service's operations to remote clients through one WCF net.tcp endpoint and forwards
 * most calls to the shared SrvCore object or its _srvPanel layer. Most wrappers trace any
 * exception and turn it into CommunicationResult.Error. A single instance serves every session
 * concurrently, so the callback registry is guarded by a lock, while the pending upload name is
 * one plain field shared by all callers. Clients register a duplex callback channel under a guid,
 * and the internal CallBack methods push events, device info and panel resets to every registered
 * channel, dropping any channel whose call throws. Uploads need two calls in order: WPutFileName
 * stores the target, then WPutFile writes the stream and clears it; status queries merge database
 * rows with live state from the panel layer.
 */
using Newtonsoft.Json;
using static Belvofen.CALM;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv.WCF
{
    //use for the WCF services
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class SrvWCF : ISrvWCF
    {
        /// <summary>
        /// Host created by Start; Stop closes it with a five-second timeout but keeps the
        /// reference, so a later Start closes it again before building a new one.
        /// </summary>
        private ServiceHost _host;
        private SrvCore _srvCore;
        /// <summary>
        /// Becomes true only after Open returns, and false when Stop closes an existing host;
        /// IsRunning reports it.
        /// </summary>
        private bool _bRunning;
        /// <summary>
        /// Target name for the next WPutFile, set by WPutFileName and reset to empty after every
        /// upload that gets past the empty check. Because the service runs as one instance, this
        /// single field is shared by every connected client.
        /// </summary>
        private string _sNextPutFileName = "";
        /// <summary>
        /// Maps each client-chosen guid to its callback channel; subscribing again with the same
        /// guid replaces the earlier channel. Every read or write of it happens under a lock on the
        /// dictionary itself.
        /// </summary>
        private Dictionary<string, ISrvWCFCallBack> _dicCBRegistered = new Dictionary<string, ISrvWCFCallBack>();

        /// <summary>
        /// Keeps the core that supplies settings, the base path, database access, licensing and the
        /// panel layer.
        /// </summary>
        public SrvWCF(SrvCore core)
        {
            _srvCore = core;
        }

        /// <summary>
        /// Opens the host, or reopens it after an earlier Start. Returns true on success; on any
        /// exception it traces the message and returns false without setting _bRunning.
        /// </summary>
        public bool Start()
        {
            try
            {
                // Closing any previous host first lets Start be called again, for example after
                // the configured port has changed.
                Stop();

                // Passing this object makes WCF use it as the one service instance, which the
                // InstanceContextMode.Single attribute on the class requires.
                _host = new ServiceHost(this);

                string sWCFServiceUrl = "net.tcp://localhost:" + _srvCore._settings.Port + "/OWLService";

                _host.AddServiceEndpoint(typeof(ISrvWCF), GetBindings(), sWCFServiceUrl);

                _host.Credentials.WindowsAuthentication.AllowAnonymousLogons = true;

                _host.Open();
                // Set only after Open returns, so an exception during opening leaves it unchanged
                // and Start returns false.
                _bRunning = true;

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.Start: Exception " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Builds the binding used by the single endpoint: SecurityMode.None, buffered messages
        /// with every size limit raised to its maximum so large files and long lists fit in one
        /// message, reliable sessions off, and ten-minute send and receive timeouts.
        /// </summary>
        private System.ServiceModel.NetTcpBinding GetBindings()
        {
            NetTcpBinding binding = new NetTcpBinding();

            binding.Security.Mode = SecurityMode.None;
            // Buffered mode means a Stream passed to WGetFile or WPutFile travels as one whole
            // message held in memory, which is why the size limits below are raised to
            // int.MaxValue.
            binding.TransferMode = TransferMode.Buffered;

            binding.MaxBufferSize = int.MaxValue;
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;

            // Both ReliableSession settings are guarded by a null check before being touched.
            if (binding.ReliableSession != null)
                binding.ReliableSession.Enabled = false;

            // ReceiveTimeout also bounds how long a session may stay idle before WCF faults it;
            // any incoming call, such as WKeepAlive, restarts that period.
            binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
            binding.SendTimeout = new TimeSpan(0, 10, 0);

            if (binding.ReliableSession != null)
                binding.ReliableSession.InactivityTimeout = TimeSpan.MaxValue;

            return binding;
        }

        /// <summary>
        /// Closes the host if one exists, waiting up to five seconds; when Start never ran it does
        /// nothing.
        /// </summary>
        public void Stop()
        {
            if (_host != null)
            {
                _host.Close(TimeSpan.FromSeconds(5));
                _bRunning = false;
            }
        }

        public bool IsRunning()
        {
            return _bRunning;
        }

        /// <summary>
        /// Copies the registry under the lock so the broadcast loops can call clients without
        /// holding it, and subscribe or unsubscribe calls are not stalled by a slow client.
        /// </summary>
        private KeyValuePair<string, ISrvWCFCallBack>[] RegisteredCallBacks()
        {
            lock (_dicCBRegistered)
                return _dicCBRegistered.ToArray();
        }

        /// <summary>
        /// Pushes a new event to every subscribed client. A callback that throws marks its guid for
        /// removal, and marked guids are removed under the lock after the loop, so one lost client
        /// does not stop delivery to the others.
        /// </summary>
        internal void CallBackNewEvent(Event evt)
        {
            List<string> arrDel = new List<string>();

            foreach (var item in RegisteredCallBacks())
            {
                try
                {
                    // Clients are called one after another on the caller's thread, so a slow
                    // client delays the ones after it.
                    item.Value.WCBNewEvent(evt);
                }
                catch (Exception)
                {
                    arrDel.Add(item.Key);
                    System.Diagnostics.Trace.TraceWarning("Connection lost with client.");
                }
            }

            lock (_dicCBRegistered)
                foreach (var i in arrDel)
                    _dicCBRegistered.Remove(i);
        }

        /// <summary>
        /// Same broadcast-and-prune pattern as CallBackNewEvent, sending a device's extended info
        /// and the flag to each client; here the trace also carries the exception message.
        /// </summary>
        internal void CallBackDeviceInfo(DeviceExt dev, bool bParam)
        {
            List<string> arrDel = new List<string>();

            foreach (var item in RegisteredCallBacks())
            {
                try
                {
                    item.Value.WCBDeviceInfo(dev, bParam);
                }
                catch (Exception ex)
                {
                    arrDel.Add(item.Key);
                    System.Diagnostics.Trace.TraceWarning("Connection lost with client. " + ex.Message);
                }
            }

            lock (_dicCBRegistered)
                foreach (var i in arrDel)
                    _dicCBRegistered.Remove(i);
        }

        /// <summary>
        /// Same broadcast-and-prune pattern, telling every subscribed client about the given panel.
        /// </summary>
        internal void CallBackResetPanel(Panel sc)
        {
            List<string> arrDel = new List<string>();

            foreach (var item in RegisteredCallBacks())
            {
                try
                {
                    item.Value.WCBResetPanel(sc);
                }
                catch (Exception)
                {
                    arrDel.Add(item.Key);
                    System.Diagnostics.Trace.TraceWarning("Connection lost with client.");
                }
            }

            lock (_dicCBRegistered)
                foreach (var i in arrDel)
                    _dicCBRegistered.Remove(i);
        }

        #region --- ISrvWCF implementation ---

        /// <summary>
        /// Registers the calling session's callback channel under the guid. It must run inside a
        /// WCF operation, where OperationContext.Current is set; it always returns Ok.
        /// </summary>
        public CommunicationResult WSubscribeCallBacks(string guid)
        {
            ISrvWCFCallBack callBack = OperationContext.Current.GetCallbackChannel<ISrvWCFCallBack>();
            lock (_dicCBRegistered)
                _dicCBRegistered[guid] = callBack;
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Dictionary.Remove ignores an unknown guid, so this returns Ok whether or not the guid
        /// was registered.
        /// </summary>
        public CommunicationResult WUnsubscribeCallBacks(string guid)
        {
            lock (_dicCBRegistered)
                _dicCBRegistered.Remove(guid);
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Does no work; the round trip itself restarts the idle period bounded by the receive
        /// timeout set in GetBindings.
        /// </summary>
        public CommunicationResult WKeepAlive(string guid)
        {
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Launches a hidden cmd.exe to stop the Windows service named in the argument string, or
        /// with bRestart to stop it and then start it again with sc. The process is not awaited, so
        /// the reply is Ok as soon as the launch is tried, and also Ok when launching throws.
        /// </summary>
        public CommunicationResult WServiceControlStop(bool bRestart)
        {
            System.Diagnostics.Trace.TraceInformation("SrvWCF.WServiceControlStop(" + bRestart + ")");
            try
            {
                Process p = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = "cmd.exe";
                // The runas verb asks Windows to run the command elevated, and it takes effect
                // only with UseShellExecute set to true.
                startInfo.Verb = "runas";
                startInfo.UseShellExecute = true;
                // In cmd, the single & runs the second command after the first finishes, whatever
                // its outcome.
                if (bRestart)
                    startInfo.Arguments = "/C net stop FireMonitorSrv & sc start FireMonitorSrv";
                else
                    startInfo.Arguments = "/C net stop FireMonitorSrv";
                p.StartInfo = startInfo;
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWCF.WServiceControlStop(" + bRestart + ")=" + ex.Message);
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Opens a file for download and returns the open stream, or null on any error. Names
        /// starting with Maps\ or Backup\ are resolved under the base path, so "Maps\floor1.png"
        /// becomes the base path plus "\Maps\floor1.png"; any other name is used as given and must
        /// still pass SrvCore.IsPathInFolder against the base folder.
        /// </summary>
        public Stream WGetFile(string sPath)
        {
            Stream file = null;
            try
            {
                string sFileName = sPath;
                if (sPath.StartsWith("Maps\\") || sPath.StartsWith("Backup\\"))
                    sFileName = _srvCore._sBasePath + "\\" + sPath;
                if (!SrvCore.IsPathInFolder(_srvCore._sBasePath, sFileName))
                    throw new UnauthorizedAccessException("Path outside the service folder " + sPath);
                file = File.OpenRead(sFileName);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WGetFile: Exception " + ex.Message);
                return null;
            }

            return file;
        }

        /// <summary>
        /// First half of an upload: it only remembers the target name for the next WPutFile.
        /// Nothing is checked here; resolution and the folder check happen when the stream arrives.
        /// </summary>
        public CommunicationResult WPutFileName(string sFileName)
        {
            _sNextPutFileName = sFileName;
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Second half of an upload: writes the stream to the name set by WPutFileName and returns
        /// Error when none is pending. The pending name is cleared after both success and failure,
        /// so every upload needs its own WPutFileName first.
        /// </summary>
        public CommunicationResult WPutFile(Stream ft)
        {
            if (_sNextPutFileName.Length == 0)
                return CommunicationResult.Error;

            try
            {
                string sFileName = _sNextPutFileName;
                // Maps\ and Backup\ names go under the base path, a leading .\ is stripped and the
                // rest placed under the base path, and any other name is used as given. For
                // example ".\cfg\a.xml" becomes "cfg\a.xml" and then the base path plus
                // "\cfg\a.xml".
                if (_sNextPutFileName.StartsWith("Maps\\") || _sNextPutFileName.StartsWith("Backup\\"))
                    sFileName = _srvCore._sBasePath + "\\" + _sNextPutFileName;
                else if (_sNextPutFileName.StartsWith(".\\"))
                {
                    // Stripping rewrites the stored name too, so the exception message below shows
                    // it without the .\ prefix.
                    _sNextPutFileName = _sNextPutFileName.Substring(2);
                    sFileName = _srvCore._sBasePath + "\\" + _sNextPutFileName;
                }

                // Any resolved path outside the base folder is refused before directories are
                // created or anything is written.
                if (!SrvCore.IsPathInFolder(_srvCore._sBasePath, sFileName))
                    throw new UnauthorizedAccessException("Path outside the service folder " + _sNextPutFileName);
                // Missing folders on the path are created; File.Create below then overwrites an
                // existing file of the same name.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(sFileName));

                using (FileStream outputStream = File.Create(sFileName))
                    ft.CopyTo(outputStream);
            }
            catch (Exception ex)
            {
                _sNextPutFileName = "";
                System.Diagnostics.Trace.TraceError("SrvWcf.WPutFile: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            _sNextPutFileName = "";
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// The out values are preset to "" and -1 so the client still gets defined values if the
        /// core throws before assigning them. Ok only means the call completed; the outcome of the
        /// backup itself is in nRet.
        /// </summary>
        public CommunicationResult WBackupSystem(out string sFileName, out int nRet, User user)
        {
            nRet = -1;
            sFileName = "";
            try
            {
                _srvCore.BackupSystem(out sFileName, out nRet, user);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WBackupSystem: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// As with WBackupSystem, nRet starts at -1 and carries the core's outcome, while Error
        /// means the core threw.
        /// </summary>
        public CommunicationResult WRestoreSystem(string sFileName, out int nRet, User user)
        {
            nRet = -1;
            try
            {
                _srvCore.RestoreSystem(sFileName, out nRet, user);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WRestoreSystem: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Error only when the core throws; otherwise Ok.
        /// </summary>
        public CommunicationResult WFactoryResetSystem(User user)
        {
            try
            {
                _srvCore.FactoryResetSystem(user);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WFactoryResetSystem: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Forwards the key, recipient and text to the core's SMS sender. bOK and sErrorMsg carry
        /// the core's outcome, so a failed send is Ok with bOK false, while Error means the core
        /// threw.
        /// </summary>
        public CommunicationResult WSendSMS(int nProvider, string sAPIKeyEncoded, string sTo, string sMessage, out string sErrorMsg, out bool bOK)
        {
            sErrorMsg = "";
            bOK = false;
            try
            {
                bOK = _srvCore.SendSMSClickatell(sAPIKeyEncoded, sTo, sMessage, out sErrorMsg);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WSendSMS: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// The core takes recipient lists, so the single recipient is wrapped in a list and empty
        /// CC and BCC lists are passed.
        /// </summary>
        public CommunicationResult WSendEmail(SmtpProperties smtp, string sTo, string sSubject, string sMessage, out string sErrorMsg, out bool bOK)
        {
            sErrorMsg = "";
            bOK = false;
            try
            {
                List<string> lTo = new List<string>();
                List<string> lCC = new List<string>();
                List<string> lBCC = new List<string>();
                lTo.Add(sTo);
                bOK = _srvCore.SendEmail(smtp, lTo, lCC, lBCC, sSubject, sMessage, out sErrorMsg);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WSendEmail: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Reads the JSON stored under the variable MQTTProperties. When it is missing or empty the
        /// client gets a default MqttProperties, and JSON that fails to deserialize gives Error.
        /// </summary>
        public CommunicationResult WMQTTGetProperties(out MqttProperties properties)
        {
            properties = new MqttProperties();
            try
            {
                string sProps = "";
                _srvCore.GetVariable("MQTTProperties", out sProps);

                if (sProps != null && sProps.Length > 0)
                    properties = JsonConvert.DeserializeObject<MqttProperties>(sProps);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WMQTTGetProperties: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Saves the properties as JSON under the same variable that WMQTTGetProperties reads, then
        /// applies them to the running MQTT client. If saving succeeds but applying throws, the new
        /// values stay stored and the call returns Error.
        /// </summary>
        public CommunicationResult WMQTTSetProperties(MqttProperties properties)
        {
            try
            {
                string sProps = JsonConvert.SerializeObject(properties);
                _srvCore.SetVariable("MQTTProperties", sProps);
                _srvCore.SetMQTTClient(properties);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WMQTTSetProperties: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }

        public CommunicationResult WVersionCheck(string sClientVersion, out string sMinClientVersion, out string sServerVersion, out bool bOK)
        {
            bOK = false;
            sMinClientVersion = "1.2.0.16";
            sServerVersion = "";
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var name = assembly.GetName();
                // The reported server version is the version of the executing assembly.
                sServerVersion = name.Version.ToString();

                bOK = true;
                string[] cv = sClientVersion.Split('.');
                string[] cm = sMinClientVersion.Split('.');
                for (int i = 0; i < cv.Length; i++)
                {
                    if (Convert.ToInt32(cv[i]) != Convert.ToInt32(cm[i]))
                    {
                        if (Convert.ToInt32(cv[i]) >= Convert.ToInt32(cm[i]))
                            break; //ok
                        bOK = false;
                        break;
                    }
                }
                // Only a warning is traced; rejection reaches the client through bOK while the
                // result itself stays Ok.
                if (!bOK)
                    System.Diagnostics.Trace.TraceWarning("Client version {0} not sported by server version {1}, minimum version {2}!", sClientVersion, sServerVersion, sMinClientVersion);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WVersionCheck: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Passes the command to the core; bOK is the core's result and Error means it threw. The
        /// panel and device wrappers below follow this same shape.
        /// </summary>
        public CommunicationResult WPanelCommand(Panel panel, PanelCmd cmd, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                bOK = _srvCore.PanelCommand(panel, cmd, user);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WPanelCommand: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Starts a scan of loop nLoop on the given panel through the core.
        /// </summary>
        public CommunicationResult WPanelScanStart(Panel panel, int nLoop, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                bOK = _srvCore.PanelScan(panel, nLoop, user);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WPanelScanStart: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Stops a scan on the panel through the core; there is no bOK here, only Ok or Error.
        /// </summary>
        public CommunicationResult WPanelScanStop(Panel panel, User user)
        {
            try
            {
                _srvCore.PanelScanStop(panel, user);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WPanelScanStop: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Goes straight to the panel layer rather than through a core method, starting or stopping
        /// real-time info for the device.
        /// </summary>
        public CommunicationResult WDeviceRealTimeInfo(Device dev, bool bStart, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                bOK = _srvCore._srvPanel.DeviceRealTimeInfo(dev, bStart);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WDeviceRealTimeInfo: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Enable and Disable are routed to DeviceEnable with the same arguments WDeviceEnable
        /// uses, including the trailing true; every other command goes to the core's DeviceCommand.
        /// </summary>
        public CommunicationResult WDeviceCommand(Device dev, DeviceCmd cmd, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                if (cmd == DeviceCmd.Enable || cmd == DeviceCmd.Disable)
                    bOK = _srvCore.DeviceEnable(dev, cmd == DeviceCmd.Enable, user, true);
                else
                    bOK = _srvCore.DeviceCommand(dev, cmd, user);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WDeviceCommand: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        public CommunicationResult WDeviceEnable(Device dev, bool bEnable, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                bOK = _srvCore.DeviceEnable(dev, bEnable, user, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.DeviceEnable: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Enables or disables a zone through the core; bOK is the core's result.
        /// </summary>
        public CommunicationResult WZoneEnable(Zone dev, bool bEnable, User user, out bool bOK)
        {
            bOK = false;
            try
            {
                bOK = _srvCore.ZoneEnable(dev, bEnable, user);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WZoneEnable: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Loads the panel into the panel layer; Error only when that throws.
        /// </summary>
        public CommunicationResult WLoadPanel(Panel sc)
        {
            try
            {
                _srvCore._srvPanel.LoadPanel(sc);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WLoadPanel: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Removes the panel from the panel layer; Error only when that throws.
        /// </summary>
        public CommunicationResult WUnloadPanel(Panel sc)
        {
            try
            {
                _srvCore._srvPanel.UnloadPanel(sc);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WUnloadPanel: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Turns the panel's LED display status on or off by panel id in the panel layer.
        /// </summary>
        public CommunicationResult WPanelLedDisplayStatusEnabled(long nPanelId, bool bEnable)
        {
            try
            {
                _srvCore._srvPanel.PanelLedDisplayStatusEnabled(nPanelId, bEnable);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WPanelLedDisplayStatusEnabled: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }


        public CommunicationResult WGetPanelLedDisplayStatus(long nPanelId, out PanelLedDisplayStatus status)
        {
            // The default value is replaced by whatever the panel layer writes to the out
            // parameter.
            status = new PanelLedDisplayStatus();
            try
            {
                _srvCore._srvPanel.GetPanelLedDisplayStatus(nPanelId, out status);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WGetPanelLedStatus: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Lists serial port names through the WMI class MSSerial_PortName in the root\WMI
        /// namespace. Only ManagementException is caught, so any other exception propagates to WCF
        /// and reaches the client as a fault.
        /// </summary>
        public CommunicationResult WGetSerialPorts(out List<string> list)
        {
            list = new List<string>();
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher
                    ("root\\WMI", "SELECT * FROM MSSerial_PortName"))
                using (var queryObjs = searcher.Get())
                foreach (System.Management.ManagementObject queryObj in queryObjs)
                {
                    list.Add(queryObj["PortName"].ToString());
                }
            }
            catch (System.Management.ManagementException ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WGetSerialPorts: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Returns Ok even for an unknown id, leaving a blank Device, so callers must check the
        /// returned device. A found device starts as Normal; if its panel is SoftDisabled it is
        /// reported SoftDisabled without asking the panel layer, otherwise the panel layer fills
        /// the status by ref. Exceptions are not caught here.
        /// </summary>
        public CommunicationResult WGetDeviceStatus(long nId, out DeviceExt sdx)
        {
            sdx = new DeviceExt();
            sdx.Device = new Device();
            // AnalogValue stays int.MaxValue unless the panel layer sets it.
            sdx.AnalogValue = int.MaxValue;

            if (!_srvCore.QueryDevice(nId, out sdx.Device))
                return CommunicationResult.Ok;

            sdx.Device.Status = DeviceStatus.Normal;

            Panel panel;
            _srvCore.QueryPanel(sdx.Device.RefPanel, out panel);
            if (panel.Status == PanelStatus.SoftDisabled)
                sdx.Device.Status = DeviceStatus.SoftDisabled;
            else
                _srvCore._srvPanel.GetDeviceStatus(ref sdx);

            System.Diagnostics.Trace.TraceInformation("GetDeviceStatus({0}) = {1}", sdx.Device.Address, sdx.Device.Status);

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Chooses devices by ids: both zero means every panel, a zone with panel zero means that
        /// zone, anything else means the given panel, with the zone also passed to the panel layer.
        /// Live entries from the panel layer are then matched by id to database rows read with the
        /// same scope.
        /// </summary>
        public CommunicationResult WGetDevicesStatus(long nRefPanel, long nRefZone, out List<DeviceExt> list)
        {
            list = new List<DeviceExt>();
            try
            {
                List<Device> arrDev = new List<Device>();

                if (nRefPanel == 0 && nRefZone == 0)
                {
                    List<Panel> listPanels;
                    _srvCore.QueryPanel("", out listPanels);

                    foreach (var p in listPanels)
                    {
                        // Each panel's devices are appended to the same list; the unfiltered
                        // QueryDevice gives arrDev every device row, and with no panels both lists
                        // stay empty.
                        _srvCore._srvPanel.GetDevicesStatus(p.Id, 0, ref list);
                        _srvCore.QueryDevice("", out arrDev);
                    }
                }
                else if (nRefPanel == 0 && nRefZone != 0)
                {
                    Zone zone;
                    _srvCore.QueryZone(nRefZone, out zone);

                    _srvCore._srvPanel.GetDevicesStatus(0, nRefZone, ref list);
                    _srvCore.QueryDevice("RefZone=" + nRefZone, out arrDev);
                }
                else
                {
                    _srvCore._srvPanel.GetDevicesStatus(nRefPanel, nRefZone, ref list);
                    _srvCore.QueryDevice("RefPanel=" + nRefPanel, out arrDev);
                }

                // ToDictionary throws if two rows share an id, and the lookup below throws
                // KeyNotFoundException for a live id missing from the rows; either way the catch
                // returns Error.
                Dictionary<long, Device> dicDev = arrDev.ToDictionary(x => x.Id);

                for (int i = 0; i < list.Count; i++)
                {
                    DeviceExt de = list[i];
                    de.Device = dicDev[list[i].Device.Id];
                    de.Device.DevTypeDetected = list[i].Device.DevTypeDetected;
                    de.Device.Status = list[i].Device.Status;
                    list[i] = de;
                    System.Diagnostics.Trace.TraceInformation("GetDevicesStatus({0}) = {1}", list[i].Device.Address, list[i].Device.Status);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WGetDevicesStatus: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Returns Ok with a blank Zone when the id is unknown. Zones marked Removed or
        /// SoftDisabled keep their stored status; any other zone's status is overwritten by the
        /// panel layer through a ref to the field.
        /// </summary>
        public CommunicationResult WGetZoneStatus(long nId, out Zone sd)
        {
            sd = new Zone();
            try
            {
                if (!_srvCore.QueryZone(nId, out sd))
                    return CommunicationResult.Ok;

                if (sd.Status != DeviceStatus.Removed && sd.Status != DeviceStatus.SoftDisabled)
                    _srvCore._srvPanel.GetZoneStatus(sd, ref sd.Status);

                System.Diagnostics.Trace.TraceInformation("GetZoneStatus({0}) = {1}", sd.Description, sd.Status);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WGetZoneStatus: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// The filter Id = Id matches every row, so the string serves to order zones by
        /// description.
        /// </summary>
        public CommunicationResult WGetZonesStatus(out List<Zone> list)
        {
            list = new List<Zone>();
            try
            {
                _srvCore.QueryZone("Id = Id ORDER BY Description", out List<Zone> arrZone);
                foreach (var z in arrZone)
                {
                    Zone zs;
                    // The result of WGetZoneStatus is not checked, so a zone whose read fails is
                    // still added as whatever that call left in zs.
                    WGetZoneStatus(z.Id, out zs);
                    list.Add(zs);
                    System.Diagnostics.Trace.TraceInformation("GetZonesStatus({0}) = {1}", z.Description, zs.Status);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WGetZonesStatus: Exception " + ex.Message);
                return CommunicationResult.Error;
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Reads one panel; a SoftDisabled panel keeps its stored status, any other gets its live
        /// status from the panel layer.
        /// </summary>
        public CommunicationResult WGetPanelStatus(long nId, out Panel sc)
        {
            sc = new Panel();
            try
            {
                _srvCore.QueryPanel(nId, out sc);

                if (sc.Status != PanelStatus.SoftDisabled)
                    _srvCore._srvPanel.GetPanelStatus(sc, ref sc.Status);

                System.Diagnostics.Trace.TraceInformation("GetPanelStatus({0}) = {1}", sc.Description, sc.Status);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WGetPanelStatus: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Applies the WGetPanelStatus rule to every panel ordered by description, writing each
        /// adjusted panel back into its list slot.
        /// </summary>
        public CommunicationResult WGetPanelsStatus(out List<Panel> list)
        {
            list = new List<Panel>();
            try
            {
                _srvCore.QueryPanel("Id=Id ORDER BY Description", out list);
                for (int i = 0; i < list.Count; i++)
                {
                    Panel panel = list[i];
                    if (panel.Status != PanelStatus.SoftDisabled)
                        _srvCore._srvPanel.GetPanelStatus(panel, ref panel.Status);

                    list[i] = panel;

                    System.Diagnostics.Trace.TraceInformation("GetPanelsStatus({0}) = {1}", panel.Description, panel.Status);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WGetPanelStatus: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Builds one reply holding systems, panels, zones and devices, using the same rules as
        /// WGetPanelsStatus, WGetZonesStatus and WGetDevicesStatus with both ids zero, except that
        /// only Status is carried over from the live device entries. The arrays are assigned only
        /// on success, so an Error reply carries paramAll as first constructed.
        /// </summary>
        public CommunicationResult WGetAllStatus(out IWGetAllStatusParam paramAll)
        {
            paramAll = new IWGetAllStatusParam();
            List<QUANOMEXSystem> listSystems = new List<QUANOMEXSystem>();
            List<Panel> listPanels = new List<Panel>();
            List<Zone> listZones = new List<Zone>();
            List<DeviceExt> listDevices = new List<DeviceExt>();

            // Systems are listed by SystemNumber in descending order; this query is outside the
            // try, so its exceptions are not caught here.
            _srvCore.QuerySystem("Id=Id ORDER BY SystemNumber DESC", out listSystems);

            try
            {
                _srvCore.QueryPanel("Id=Id ORDER BY Description", out List<Panel> arrPanel);
                for (int i = 0; i < arrPanel.Count; i++)
                {
                    Panel panel = arrPanel[i];
                    if (panel.Status != PanelStatus.SoftDisabled)
                        _srvCore._srvPanel.GetPanelStatus(panel, ref panel.Status);

                    listPanels.Add(panel);

                    System.Diagnostics.Trace.TraceInformation("GetPanelsStatus({0}) = {1}", panel.Description, panel.Status);
                }

                _srvCore.QueryZone("Id = Id ORDER BY Description", out List<Zone> arrZone);
                foreach (var z in arrZone)
                {
                    Zone zs;
                    WGetZoneStatus(z.Id, out zs);
                    listZones.Add(zs);
                    System.Diagnostics.Trace.TraceInformation("GetZonesStatus({0}) = {1}", z.Description, zs.Status);
                }

                _srvCore.QueryDevice("", out List<Device> arrDev);
                Dictionary<long, Device> dicDev = arrDev.ToDictionary(x => x.Id);

                List<DeviceExt> all = new List<DeviceExt>();
                _srvCore._srvPanel.GetDevicesStatus(0, 0, ref all);

                for (int i = 0; i < all.Count; i++)
                {
                    DeviceExt de = all[i];
                    de.Device = dicDev[all[i].Device.Id];
                    de.Device.Status = all[i].Device.Status;

                    listDevices.Add(de);
                    // Index i matches listDevices because every entry of all is added in order.
                    System.Diagnostics.Trace.TraceInformation("GetDevicesStatus({0}) = {1}", listDevices[i].Device.Address, listDevices[i].Device.Status);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvWcf.WGetAllStatus: Exception " + ex.Message);
                return CommunicationResult.Error;
            }

            paramAll.ListSystems = listSystems.ToArray();
            paramAll.ListPanels = listPanels.ToArray();
            paramAll.ListZones = listZones.ToArray();
            paramAll.ListDevices = listDevices.ToArray();

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Disabled devices come from the core, each address is traced, and the result is always
        /// Ok.
        /// </summary>
        public CommunicationResult WGetDisabledDevices(out List<Device> list)
        {
            list = new List<Device>();
            _srvCore.GetDisabledDevices(ref list);

            foreach (var d in list)
            {
                System.Diagnostics.Trace.TraceInformation("GetDisabledDevices() = {0}", d.Address);
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Fills the list with active events selected by the alarm and fault flags; always Ok.
        /// </summary>
        public CommunicationResult WGetActiveEvents(bool bAlarm, bool bFault, out List<Event> list)
        {
            list = new List<Event>();
            _srvCore.GetActiveEvents(bAlarm, bFault, ref list);

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Reloads the system in the panel layer; no exception handling and always Ok.
        /// </summary>
        public CommunicationResult WReloadSystem(QUANOMEXSystem obj)
        {
            _srvCore._srvPanel.LoadSystem(obj);
            return CommunicationResult.Ok;
        }

        public CommunicationResult WLicenceGetHostUID(out string sHostUID)
        {
            // "<ERROR>" is returned as the UID if GetLocalUID leaves the ref value unchanged; the
            // result is Ok either way.
            sHostUID = "<ERROR>";
            _srvCore._calm.GetLocalUID(ref sHostUID);

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// bResult carries the activation outcome, and the last error text is read only when
        /// activation fails.
        /// </summary>
        public CommunicationResult WLicenceActivate(string sAppId, string sClientName, string sHostUID, bool bUpgrade, out bool bResult, out string sLastError)
        {
            sLastError = "";
            bResult = _srvCore._calm.Activate(sAppId, sClientName, sHostUID, bUpgrade);
            if (!bResult)
            {
                sLastError = _srvCore._calm.GetLastErrorText();
            }
            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Activates from a licence file under the base path, then checks the status every 500 ms
        /// for up to ten rounds, about five seconds, until it differs from the value read before
        /// activation. If it never changes, bResult and sLastError keep what FileActivate gave.
        /// </summary>
        public CommunicationResult WLicenceFileActivate(string sFile, out bool bResult, out string sLastError)
        {
            LicenceStatus status = _srvCore._calm.Status;
            sLastError = "";

            bResult = _srvCore._calm.FileActivate(_srvCore._sBasePath + "\\" + sFile);
            if (!bResult)
            {
                sLastError = _srvCore._calm.GetLastErrorText();
            }

            for (int i = 0; i < 10; i++)
            {
                System.Threading.Thread.Sleep(500);
                LicenceStatus statusNew = _srvCore._calm.Status;
                if (status != statusNew)
                {
                    // Relies on the LicenceStatus ordering: every value at or above
                    // NotLicensedExperimentalPeriod counts as success and ends the wait.
                    bResult = statusNew >= LicenceStatus.NotLicensedExperimentalPeriod;
                    if (bResult)
                        break;
                    
                    // A new status below that threshold is mapped to a message key for the client,
                    // one key per known locked state.
                    if (statusNew == LicenceStatus.NotLicensed)
                    {
                        sLastError = "SrvCore_Activation_LockedNoLicense";
                        break;
                    }
                    if (statusNew == LicenceStatus.LockedTamperedFile)
                    {
                        sLastError = "SrvCore_Activation_LockedTampered";
                        break;
                    }
                    if (statusNew == LicenceStatus.LockedInvalidAppType)
                    {
                        sLastError = "SrvCore_Activation_LockedInvalidAppType";
                        break;
                    }
                    if (statusNew == LicenceStatus.LockedInvalidUID)
                    {
                        sLastError = "SrvCore_Activation_LockedInvalidUID";
                        break;
                    }
                    if (statusNew == LicenceStatus.LockedExpired)
                    {
                        sLastError = "SrvCore_Activation_LockedExpired";
                        break;
                    }
                    if (statusNew == LicenceStatus.LockedPartnersRejected)
                    {
                        sLastError = "SrvCore_Activation_LockedPartnersRejected";
                        break;
                    }
                    if (statusNew == LicenceStatus.LockedInvalidAppVersion)
                    {
                        sLastError = "SrvCore_Activation_LockedInvalidAppVer";
                        break;
                    }
                    // Any other status below the threshold gets the generic key.
                    sLastError = "SrvCore_Activation_LockedUnknwon";
                    break;
                }
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Registers or refreshes the calling machine by UUID, compared case-insensitively, before
        /// returning the licence state. A new UUID is rejected with ClientRejected once the stored
        /// count reaches the core's PC limit: with a limit of 3 and three rows stored, a fourth
        /// machine is refused while the three known ones still pass.
        /// </summary>
        public CommunicationResult WLicenceCurrentStatus(RemoteClientInfo ri, out LicenceStatus status, out LicenceData licence)
        {
            licence = new LicenceData();
            status = LicenceStatus.NotLicensed;

            AuthorizedClient ac = new AuthorizedClient();
            _srvCore.QueryAuthorizedClient("", out List<AuthorizedClient> lac);
            foreach (var i in lac)
            {
                if (string.Equals(i.UUID, ri.UUID, StringComparison.CurrentCultureIgnoreCase))
                {
                    ac = i;
                    break;
                }
            }
            // Id 0 means no stored client matched, since ac is still the freshly constructed
            // AuthorizedClient.
            if (ac.Id == 0)
            {
                if (lac.Count >= _srvCore.LicenceMaxNumberOfPC())
                    return CommunicationResult.ClientRejected;
                ac = new AuthorizedClient();
                ac.UUID = ri.UUID;
                ac.LastAccess = DateTime.Now;
                _srvCore.InsertAuthorizedClient(ac);
            }
            else
            {
                // A known machine only gets its LastAccess time refreshed.
                ac.LastAccess = DateTime.Now;
                _srvCore.UpdateAuthorizedClient(ac);
            }

            status = _srvCore._calm.Status;
            licence = _srvCore._calm.Licence;
            // In the experimental period an empty limits string is replaced by a fixed one, and
            // with MQTT enabled in settings a marker is appended, so an empty string there becomes
            // "FB=1#MQTT=1".
            if (status == LicenceStatus.NotLicensedExperimentalPeriod && (licence.Limits == null || licence.Limits.Length == 0))
            {
                licence.Limits = "FB=1";
            }
            if (_srvCore._settings.MQTT)
                licence.Limits += "#MQTT=1";

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// The query wrappers below share one pattern: the filter string is passed to the core
        /// unchanged, the core's bool becomes Ok or Error, and exceptions are not caught here.
        /// </summary>
        public CommunicationResult WQueryAuthorizedClient(string sSqlFilter, out List<AuthorizedClient> list)
        {
            if (_srvCore.QueryAuthorizedClient(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WDeleteAuthorizedClient(AuthorizedClient obj, User user)
        {
            if (_srvCore.DeleteAuthorizedClient(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Events are queried within the given year and month as well as the filter.
        /// </summary>
        public CommunicationResult WQueryEvent(int nYear, int nMonth, string sSqlFilter, out List<Event> list)
        {
            if (_srvCore.QueryEvent(nYear, nMonth, sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WQueryDevice(string sSqlFilter, out List<Device> list)
        {
            if (_srvCore.QueryDevice(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WQueryZone(string sSqlFilter, out List<Zone> list)
        {
            if (_srvCore.QueryZone(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WQueryPanel(string sSqlFilter, out List<Panel> list)
        {
            if (_srvCore.QueryPanel(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WQuerySystem(string sSqlFilter, out List<QUANOMEXSystem> list)
        {
            if (_srvCore.QuerySystem(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WQueryMapLocal(string sSqlFilter, out List<MapLocal> list)
        {
            if (_srvCore.QueryMapLocal(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WQueryMapIcon(string sSqlFilter, out List<MapIcon> list)
        {
            if (_srvCore.QueryMapIcon(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WQueryUser(string sSqlFilter, out List<User> list)
        {
            if (_srvCore.QueryUser(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WQueryNotification(string sSqlFilter, out List<Notification> list)
        {
            if (_srvCore.QueryNotification(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WQueryNotificationTarget(string sSqlFilter, out List<NotificationTarget> list)
        {
            if (_srvCore.QueryNotificationTarget(sSqlFilter, out list))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Finds the user by name, doubling single quotes so the name fits inside the quoted SQL
        /// literal. A wrong password or unknown name still returns Ok with user left blank, so
        /// callers must test the returned user; only a successful login is recorded as an event.
        /// </summary>
        public CommunicationResult WUserLogin(string sUser, string sPassword, RemoteClientInfo ri, out User user)
        {
            user = new User();

            if (!_srvCore.QueryUser("name='" + (sUser ?? "").Replace("'", "''") + "'", out List<User> users))
                return CommunicationResult.Error;

            if ( users.Count > 0 )
            {
                // An account with an empty stored password accepts only an empty supplied
                // password.
                if (sPassword.Length == 0 && users[0].Password.Length == 0)
                {
                    user = users[0];
                }
                else if (users[0].Password.Length > 0)
                {
                    // The decoded value holds a 16-byte salt followed by a 20-byte hash, 36 bytes
                    // in all: bytes 0 to 15 are the salt and 16 to 35 the hash.
                    byte[] hashBytes = Convert.FromBase64String(users[0].Password);
                    byte[] salt = new byte[16];
                    Array.Copy(hashBytes, 0, salt, 0, 16);

                    // PBKDF2 with 10000 iterations; Rfc2898DeriveBytes uses HMAC-SHA1 by default,
                    // whose 20-byte output matches the stored hash length.
                    Rfc2898DeriveBytes pdkdf2 = new Rfc2898DeriveBytes(sPassword, salt, 10000);
                    byte[] hash = pdkdf2.GetBytes(20);

                    for (int i = 0; i < 20; i++)
                    {
                        // The first mismatching byte ends the call at once, still Ok, with the
                        // blank user.
                        if (hashBytes[i + 16] != hash[i])
                            return CommunicationResult.Ok;
                    }
                    user = users[0];
                }
            }

            // The login event is written only when user has been replaced by a matched row with a
            // positive Id.
            if (user.Id > 0)
            {
                Event evt = new Event();
                evt.DateTime = DateTime.Now;
                evt.Type = EventType.Event;
                evt.Description = "SrvCore_UserLoginDesc";
                // Details hold a text key, the user name and the client UUID, separated by §.
                evt.Details = "SrvCore_UserLoginDetails§" + sUser + "§" + ri.UUID;
                long n;
                // A blank User is passed as the acting user for the logged event.
                _srvCore.InsertUpdateEvent(evt, true, out n, new User());
            }

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Logs the logout for the given name and client without checking that the name exists;
        /// always Ok.
        /// </summary>
        public CommunicationResult WUserLogout(string sUser, RemoteClientInfo ri)
        {
            Event evt = new Event();
            evt.DateTime = DateTime.Now;
            evt.Type = EventType.Event;
            evt.Description = "SrvCore_UserLogoutDesc";
            evt.Details = "SrvCore_UserLogoutDetails§" + sUser + "§" + ri.UUID;
            long n;
            _srvCore.InsertUpdateEvent(evt, true, out n, new User());

            return CommunicationResult.Ok;
        }

        /// <summary>
        /// Insert and update share one core method: true inserts and returns the new id in nId,
        /// false updates the existing row and discards the id. The same pattern repeats below for
        /// systems, events, devices, zones, map icons, map locals, users, notifications and their
        /// targets.
        /// </summary>
        public CommunicationResult WInsertPanel(Panel obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdatePanel(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdatePanel(Panel obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdatePanel(obj, false, out n, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Deletes through the core, passing the acting user; its bool becomes Ok or Error.
        /// </summary>
        public CommunicationResult WDeletePanel(Panel obj, User user)
        {
            if (_srvCore.DeletePanel(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WInsertSystem(QUANOMEXSystem obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateSystem(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdateSystem(QUANOMEXSystem obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdateSystem(obj, false, out n, user))
            {
                return CommunicationResult.Ok;
            }

            return CommunicationResult.Error;
        }

        public CommunicationResult WDeleteSystem(QUANOMEXSystem obj, User user)
        {
            if (_srvCore.DeleteSystem(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Events can be inserted or updated here, with no delete wrapper alongside.
        /// </summary>
        public CommunicationResult WInsertEvent(Event obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateEvent(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdateEvent(Event obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdateEvent(obj, false, out n, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Device rows are written through the same insert-or-update call with the acting user.
        /// </summary>
        public CommunicationResult WInsertDevice(Device obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateDevice(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdateDevice(Device obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdateDevice(obj, false, out n, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WDeleteDevice(Device obj, User user)
        {
            if (_srvCore.DeleteDevice(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Zones follow the same insert, update and delete shape.
        /// </summary>
        public CommunicationResult WInsertZone(Zone obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateZone(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdateZone(Zone obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdateZone(obj, false, out n, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WDeleteZone(Zone obj, User user)
        {
            if (_srvCore.DeleteZone(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Map icons follow the same insert, update and delete shape.
        /// </summary>
        public CommunicationResult WInsertMapIcon(MapIcon obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateMapIcon(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdateMapIcon(MapIcon obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdateMapIcon(obj, false, out n, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WDeleteMapIcon(MapIcon obj, User user)
        {
            if (_srvCore.DeleteMapIcon(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }
        /// <summary>
        /// Map locals follow the same insert, update and delete shape.
        /// </summary>
        public CommunicationResult WInsertMapLocal(MapLocal obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateMapLocal(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdateMapLocal(MapLocal obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdateMapLocal(obj, false, out n, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WDeleteMapLocal(MapLocal obj, User user)
        {
            if (_srvCore.DeleteMapLocal(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// The first User is the record being written, the second the acting user passed to the
        /// core.
        /// </summary>
        public CommunicationResult WInsertUser(User obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateUser(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdateUser(User obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdateUser(obj, false, out n, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WDeleteUser(User obj, User user)
        {
            if (_srvCore.DeleteUser(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// sValue starts empty so it is defined even when the core returns false; the core's bool
        /// becomes Ok or Error.
        /// </summary>
        public CommunicationResult WGetVariable(string sVar, out string sValue, User user)
        {
            sValue = "";
            if (_srvCore.GetVariable(sVar, out sValue))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Stores the value under the variable name through the core, the same store
        /// WMQTTSetProperties writes to.
        /// </summary>
        public CommunicationResult WSetVariable(string sVar, string sValue, User user)
        {
            if (_srvCore.SetVariable(sVar, sValue))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Deletes the variable by name through the core; Error when the core returns false.
        /// </summary>
        public CommunicationResult WDeleteVariable(string sVar, User user)
        {
            if (_srvCore.DeleteVariable(sVar))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Notifications follow the same insert, update and delete shape.
        /// </summary>
        public CommunicationResult WInsertNotification(Notification obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateNotification(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdateNotification(Notification obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdateNotification(obj, false, out n, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WDeleteNotification(Notification obj, User user)
        {
            if (_srvCore.DeleteNotification(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        /// <summary>
        /// Notification targets follow the same insert, update and delete shape.
        /// </summary>
        public CommunicationResult WInsertNotificationTarget(NotificationTarget obj, out long nId, User user)
        {
            nId = 0;
            if (_srvCore.InsertUpdateNotificationTarget(obj, true, out nId, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WUpdateNotificationTarget(NotificationTarget obj, User user)
        {
            long n;
            if (_srvCore.InsertUpdateNotificationTarget(obj, false, out n, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }

        public CommunicationResult WDeleteNotificationTarget(NotificationTarget obj, User user)
        {
            if (_srvCore.DeleteNotificationTarget(obj, user))
                return CommunicationResult.Ok;

            return CommunicationResult.Error;
        }
        #endregion
    } //class
} //namespace
