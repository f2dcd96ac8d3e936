/*
 * Connects the server core to fire-panel systems. For each configured system it builds one
 * QUANOMEXSystemMan over a shared TCP connection, loads that system's panels and devices into it,
 * and answers status, command and event queries from the managers' in-memory state. Manager events
 * come in through EventElement and EventConnection, which record events through the core; element
 * events are also queued for WorkThread, which turns them one at a time into core notifications.
 * Device scans and real-time analog reads run on their own threads and are steered through
 * _dicScanning and _dicRealTimeInfo, whose entries serve both as stop flags and as a sign that a
 * thread is still alive. Stop ends scans first, then the worker thread, then disposes managers and
 * connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ServiceModel;
using System.ServiceProcess;
using System.Diagnostics;

namespace Vallator.QUANOMEX.OWLSrv
{
    class SrvPanel : ISrvBase
    {
        /// <summary>
        /// Source of configuration queries, settings, the readiness value and the notification,
        /// callback and event sinks used throughout. It is set once in the constructor.
        /// </summary>
        SrvCore _srvCore;

        // Service control
        bool _bRunning; bool _bThreadRunning; bool _bThreadRun;

        // QUANOMEX Connections handling.
        Dictionary<string, QUANOMEXSystemConn> _dicSystemConn = new Dictionary<string, QUANOMEXSystemConn>();
        /// <summary>
        /// Keyed by system Id and holding the live manager of each loaded system. Most accesses
        /// lock this dictionary. GetSystemForPanel is often called with that lock already held,
        /// which works because C# locks are re-entrant on the same thread.
        /// </summary>
        Dictionary<long, QUANOMEXSystemMan> _dicSystem = new Dictionary<long, QUANOMEXSystemMan>();
        /// <summary>
        /// Per-panel count of clients that turned on the display feed, as kept by
        /// PanelLedDisplayStatusEnabled under the _dicSystem lock.
        /// </summary>
        Dictionary<long, int> _dicPanelDisplayUpdateCount = new Dictionary<long, int>();
        /// <summary>
        /// An entry means a scan thread for that system is alive, and a false value asks it to
        /// stop. The scan thread removes the entry when it ends, and Stop, UnloadSystem and
        /// PanelScanStop wait for that removal.
        /// </summary>
        Dictionary<long, bool> _dicScanning = new Dictionary<long, bool>();     // System => scan control

        // Events - notifying status change.
        List<QUANOMEXSystemMan.EventBase> _listPendingEvents = new List<QUANOMEXSystemMan.EventBase>();

        public SrvPanel(SrvCore core)
        {
            _srvCore = core;
        }

        #region ISrvBase Members

        /// <summary>
        /// Restarts from scratch. Stop tears down anything already running, then each system
        /// returned by the core is loaded, and then the event worker thread is launched. Returns
        /// false and traces the message if any step throws, and systems loaded before the throw
        /// stay loaded.
        /// </summary>
        public bool Start()
        {
            try
            {
                Stop();

                // Start all the panels and its communication.
                _srvCore.QuerySystem("", out List<QUANOMEXSystem> listSystem);
                // Each system returned is connected and has its panels loaded by LoadSystem before
                // the worker thread exists, so events raised during loading wait in the queue.
                foreach (QUANOMEXSystem system in listSystem)
                    LoadSystem(system);

                _bRunning = true;
                // _bThreadRun must be true before the thread starts, otherwise WorkThread would
                // see false on its first check and exit at once.
                _bThreadRun = true;
                System.Threading.Thread oThread = new System.Threading.Thread(() => WorkThread());
                oThread.Start();
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("SrvPanel.Start: Exception " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Shuts down in dependency order. Scan threads go first because they call into the
        /// managers about to be disposed. Then the event worker stops, then the managers are
        /// disposed with their handlers detached, and the connections they share are stopped last.
        /// Blocks until the scans and the worker report that they have ended, and returns true.
        /// </summary>
        public bool Stop()
        {
            // Panel scanning.
            lock (_dicScanning)        // Wait for device scanning to terminate
            {
                // Iterates over a copy of the keys so that writing the values does not disturb the
                // dictionary's enumeration.
                foreach (long nSystemId in new List<long>(_dicScanning.Keys))
                {
                    _dicScanning[nSystemId] = false;
                }
            }
            // Polls every 5 ms until each scan thread has removed its own entry. The lock is
            // released between polls so those threads can take it to remove themselves.
            while (true)
            {
                lock (_dicScanning)
                {
                    if (_dicScanning.Count == 0)
                        break;
                }
                System.Threading.Thread.Sleep(5);
            }

            // Log events thread
            _bThreadRun = false;
            // WorkThread clears _bThreadRunning only after its loop ends, which can take up to one
            // 50 ms sleep plus the notification being processed.
            while (_bThreadRunning)
                System.Threading.Thread.Sleep(50);

            // Stop panels & comm
            lock (_dicSystem)
            {
                // Handlers are detached before Dispose so that a disposed manager no longer calls
                // back into this object. The copy lets the dictionary be cleared afterwards.
                foreach (QUANOMEXSystemMan system in new List<QUANOMEXSystemMan>(_dicSystem.Values))
                {
                    system.OnEventConnection -= EventConnection;
                    system.OnEventElement -= EventElement;
                    system.Dispose();
                }
                _dicSystem.Clear();
            }
            // Clear indidual connections
            foreach (QUANOMEXSystemConn conn in _dicSystemConn.Values.ToList())
                conn.Stop();
            _dicSystemConn.Clear();

            _bRunning = false; return true;
        }

        public bool IsRunning()
        {
            return _bRunning;
        }

        #endregion

        /// <summary>
        /// Drains _listPendingEvents in first-in, first-out order, taking at most one event per 50
        /// ms wake-up; for example, ten queued events need about half a second to reach the core.
        /// Panel events become panel-update notifications, device events become device-status
        /// notifications and zone events become zone-status notifications. Runs until Stop clears
        /// _bThreadRun.
        /// </summary>
        private void WorkThread()
        {
            _bThreadRunning = true;
            Trace.TraceInformation("SrvPanel.WorkThread: - started.");

            // bEventData marks that ev was dequeued in this pass. ev keeps its last value between
            // passes, so without the flag a stale event would be sent again on every wake-up.
            bool bEventData = false;
            QUANOMEXSystemMan.EventBase ev = null;
            while (_bThreadRun)
            {
                System.Threading.Thread.Sleep(50);     // Wakeup every 50 ms to check for events.

                // Get a PendingEvent to process.
                lock (_listPendingEvents)
                {
                    // Only the dequeue happens under the lock. Notifying the core happens outside
                    // it, so EventElement can keep queueing during a slow notification.
                    if (_listPendingEvents.Count > 0)
                    {
                        ev = _listPendingEvents[0];
                        _listPendingEvents.RemoveAt(0);
                        bEventData = true;
                    }
                }

                // Process the pending event we successfully removed from the queue
                if (bEventData && ev != null)
                {
                    bEventData = false;

                    // Events of any other source type are dequeued and dropped without a
                    // notification.
                    if (ev.EventSourceType == QUANOMEXSystemMan.EventSourceType.Panel)
                    {
                        var panEv = (QUANOMEXSystemMan.EventPanel)ev;
                        _srvCore.NotifyPanelUpdate(panEv.SystemId, panEv.PanelId);
                    }
                    else if (ev.EventSourceType == QUANOMEXSystemMan.EventSourceType.Device)
                    {
                        var devEv = (QUANOMEXSystemMan.EventDevice)ev;
                        // Statuses are cast from the manager's DeviceStatus to the core's
                        // DeviceStatus by numeric value, so the two enums must keep matching
                        // members.
                        _srvCore.NotifyDeviceStatus(devEv.SystemId, devEv.PanelId, devEv.DeviceId, (DeviceStatus)devEv.Status);
                    }
                    else if (ev.EventSourceType == QUANOMEXSystemMan.EventSourceType.Zone)
                    {
                        var zoneEv = (QUANOMEXSystemMan.EventZone)ev;
                        _srvCore.NotifyZoneStatus(zoneEv.SystemId, zoneEv.ZoneNumber, (DeviceStatus)zoneEv.Status);
                    }
                }
            }

            Trace.TraceInformation("SrvPanel.WorkThread: - finished.");
            _bThreadRunning = false;
        }

        /// <summary>
        /// Brings one system online. It drops any previous manager for the system, reuses or opens
        /// the TCP connection for its address and port, creates and wires a manager, registers it,
        /// and then loads each panel of the system not marked SoftDisabled. A system with no IP
        /// address is only unloaded and traced, so calling this for such a system takes it offline.
        /// </summary>
        internal void LoadSystem(QUANOMEXSystem system)
        {
            // Remove previous system objects
            UnloadSystem(system);

            // Check configuration
            if (system.IPAddress.Length == 0)
            {
                Trace.TraceInformation("SrvPanel.LoadSystem: {0} - No IP address.", system.SystemNumber);
                return;
            }

            // Get or create one connection per IP Address
            QUANOMEXSystemConn conn = null;
            lock (_dicSystemConn)
            {
                // Connections are keyed by address and port. Two systems configured with the same
                // IP address and port share one connection object, and only the first system's
                // timeout is applied to it.
                string sIpAddress = system.IPAddress + ":" + system.Port.ToString();
                if (!_dicSystemConn.TryGetValue(sIpAddress, out conn))
                {
                    conn = new QUANOMEXSystemConn();
                    // Timeouts under 500 fall back to 3000. For example, a CommTimeOut of 200
                    // gives 3000, and 800 stays 800.
                    conn.TimeOut = system.CommTimeOut >= 500 ? system.CommTimeOut : 3000;
                    conn.StartTcpIp(system.IPAddress, system.Port);
                    _dicSystemConn.Add(sIpAddress, conn);
                    Trace.TraceInformation("SrvPanel.LoadSystem: {0} - New connection: {1}", system.SystemNumber, sIpAddress);
                }
            }

            // Load the system structure
            var newSystemMan = new QUANOMEXSystemMan(conn, system.Id, system.LoopsPerPanel);
            // The try count is the first attempt plus the retries, and non-positive retries
            // default to 2. For example, CommRetries 0 gives 3 tries and CommRetries 4 gives 5.
            newSystemMan.MessageTries = 1 + (system.CommRetries > 0 ? system.CommRetries : 2);
            newSystemMan.SystemNumber = system.SystemNumber;
            // These three handlers are the only way the manager's events reach this class:
            // connection changes, element changes and scan completion.
            newSystemMan.OnEventConnection += EventConnection;
            newSystemMan.OnEventElement += EventElement;
            newSystemMan.OnEventDeviceScanCompleted += EventDeviceScanCompleted;
            newSystemMan.PollingPanelStatus = _srvCore._settings.PoolingPanelStatus;
            newSystemMan.PollingDeviceStatus = _srvCore._settings.PoolingDeviceStatus;
            lock (_dicSystem)
            {
                // UnloadSystem at the start of this method removed any earlier entry with this Id,
                // which Add would otherwise reject with an exception.
                _dicSystem.Add(system.Id, newSystemMan);
            }
            Trace.TraceInformation("SrvPanel.LoadSystem: {0} - {1}", system.SystemNumber, system.Description);

            // The panel filter is built as text: panels of this system whose Status differs from
            // SoftDisabled, compared by the enum's integer value. LoadPanel looks this manager up
            // again in _dicSystem, so registration above must come before this loop.
            _srvCore.QueryPanel("RefSystem=" + system.Id.ToString() + " AND Status!=" + Convert.ToInt32(PanelStatus.SoftDisabled), out List<Panel> panels);
            foreach (Panel panel in panels)
                LoadPanel(panel);
        }

        /// <summary>
        /// Takes a system offline. It stops any scan running on the system and waits for that
        /// thread to end, detaches and disposes the manager, removes it, and then disposes each
        /// connection that no remaining manager refers to. Returns at once when the system is not
        /// loaded.
        /// </summary>
        internal void UnloadSystem(QUANOMEXSystem system)
        {
            QUANOMEXSystemMan objQUANOMEXSystemMan;
            lock (_dicSystem)
                if (!_dicSystem.TryGetValue(system.Id, out objQUANOMEXSystemMan))
                    return;

            // Check if scanning in a panel of this system.
            lock (_dicScanning)
            {
                // The flag is flipped only when a scan is registered. The scan thread sees it
                // before probing its next address and removes the entry itself, which ends the
                // wait below.
                if (_dicScanning.TryGetValue(objQUANOMEXSystemMan.SystemId, out bool bScan))
                    _dicScanning[objQUANOMEXSystemMan.SystemId] = false;
            }
            // Wait for the scan thread to end before its manager is disposed.
            while (true)
            {
                lock (_dicScanning)
                {
                    if (!_dicScanning.ContainsKey(objQUANOMEXSystemMan.SystemId))
                        break;
                }
                Thread.Sleep(5);
            }

            // Release the System
            objQUANOMEXSystemMan.OnEventConnection -= EventConnection;
            objQUANOMEXSystemMan.OnEventElement -= EventElement;
            objQUANOMEXSystemMan.Dispose();

            lock (_dicSystem)
            {
                _dicSystem.Remove(system.Id);
            }

            Trace.TraceInformation("SrvPanel.UnloadSystem: {0} - {1}", system.SystemNumber, system.Description);

            // Clean-up unused connections
            List<string> activeConnections;
            // The remaining managers' ConnectionInfo values are collected after this system's
            // removal. This system's connection therefore counts as unused unless another loaded
            // system shares it.
            lock (_dicSystem)
                activeConnections = _dicSystem.Values.Select(s => s.ConnectionInfo).ToList();
            var connectionsToRemove = new List<string>();
            lock (_dicSystemConn)
            {
                // Mark unused connections for closing
                foreach (var conn in _dicSystemConn.Values.ToList())
                {
                    // Connections are matched by ConnectionInfo, which is also used as the
                    // _dicSystemConn key below, so it has to equal the address:port key built in
                    // LoadSystem.
                    if (!activeConnections.Contains(conn.ConnectionInfo))
                    {
                        connectionsToRemove.Add(conn.ConnectionInfo);
                        Trace.TraceInformation("SrvPanel.UnloadSystem: {0} - Closing connection: {1}", system.SystemNumber, conn.ConnectionInfo);
                    }
                }

                // Close unused connections
                foreach (var ci in connectionsToRemove)
                {
                    _dicSystemConn[ci].Dispose();
                    _dicSystemConn.Remove(ci);
                }
            }
        }

        /// <summary>
        /// Rebuilds one panel inside its system's manager. It removes any earlier copy, checks that
        /// the system record exists, replaces an undefined panel type, copies each device not
        /// marked SoftDisabled from the database, and then adds the panel to the manager. Returns
        /// false when the system record is missing or its manager is not loaded.
        /// </summary>
        internal bool LoadPanel(Panel panel)
        {
            UnloadPanel(panel.Id);

            // Get system information (IP Cntnl)
            _srvCore.QuerySystem(panel.RefSystem, out QUANOMEXSystem system);
            // A system with Id 0 is treated as not found, and the panel is left unloaded.
            if (system.Id == 0)
            {
                Trace.TraceError("SrvPanel.LoadPanel: Unable do load Panel {0} - No System data.", panel.PanelNumber);
                return false;
            }

            // Load the panel structure
            var quanomexPan = new QUANOMEXPanel();
            quanomexPan.PanelId = panel.Id;

            // Set Panel type
            if (!Enum.IsDefined(typeof(PanelType), panel.PanType))
            {
                // An undefined stored type is replaced by Gekko and written back to the database,
                // so later loads read a defined value.
                panel.PanType = PanelType.Gekko;
                _srvCore.InsertUpdatePanel(panel, false, out long nPanId, default(User));
            }
            // The value is cast between the two PanelType enums by number, so their members must
            // line up.
            quanomexPan.Type = (QUANOMEXSystemMan.PanelType)panel.PanType;

            quanomexPan.PanelNumber = panel.PanelNumber;
            _srvCore.QueryDevice("RefPanel=" + panel.Id.ToString() + " AND Status!=" + Convert.ToInt32(DeviceStatus.SoftDisabled), out List<Device> devices);
            // Each device is registered with its type, database Id, zone, loop and address. Its
            // status starts at Normal regardless of what the database holds.
            foreach (Device device in devices)
                quanomexPan.AddDevice((QUANOMEXSystemMan.DeviceType)device.DevType, device.Id, device.RefZone, device.Loop, device.Address, QUANOMEXSystemMan.DeviceStatus.Normal);

            lock (_dicSystem)
            {
                // The lookup and AddPanel run under one lock, so the manager cannot be removed
                // between them.
                if (!_dicSystem.TryGetValue(panel.RefSystem, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                {
                    Trace.TraceError("SrvPanel.LoadPanel: Unable do load Panel {0} - No System availabe.", panel.PanelNumber);
                    return false;
                }

                objQUANOMEXSystemMan.AddPanel(quanomexPan);
            }

            Trace.TraceInformation("SrvPanel.LoadPanel: {0} - {1} - Loaded.", panel.PanelNumber, panel.Description);
            return true;
        }

        internal void UnloadPanel(Panel panel)
        {
            UnloadPanel(panel.Id);
        }

        /// <summary>
        /// Does nothing when no loaded system holds the panel. This lets LoadPanel call it for a
        /// panel that was never loaded.
        /// </summary>
        internal void UnloadPanel(long nId)
        {
            if (!GetSystemForPanel(nId, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                return;

            Trace.TraceInformation("SrvPanel.UnloadPanel: with Id {0}", nId);
            objQUANOMEXSystemMan.RemovePanel(nId);
        }

        /// <summary>
        /// Searches the loaded managers one by one. The first manager whose ContainsPanel returns
        /// true is returned, and system stays null when none does. Callers that already hold the
        /// _dicSystem lock re-enter it here without blocking.
        /// </summary>
        public bool GetSystemForPanel(long nPanelId, out QUANOMEXSystemMan system)
        {
            system = null;
            lock (_dicSystem)
                foreach (var conn in _dicSystem)
                {
                    if (conn.Value.ContainsPanel(nPanelId))
                    {
                        system = conn.Value;
                        return true;
                    }
                }
            return false;
        }

        internal bool DeviceCommand(Device dev, DeviceCmd cmd)
        {
            return false;
        }

        /// <summary>
        /// Finds the manager through the device's panel and forwards the panel, loop and address.
        /// Returns false when no loaded system holds that panel.
        /// </summary>
        internal bool EnableDisableDevice(bool bEnable, Device dev)
        {
            lock (_dicSystem)
            {
                if (GetSystemForPanel(dev.RefPanel, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                    return objQUANOMEXSystemMan.EnableDetector(bEnable, dev.RefPanel, dev.Loop, dev.Address);
            }
            return false;
        }

        /// <summary>
        /// Zones are found by their system Id, not through a panel, and 0 is passed as the
        /// manager's panel argument.
        /// </summary>
        internal bool EnableDisableZone(bool bEnable, Zone zone)
        {
            if (!_dicSystem.TryGetValue(zone.RefSystem, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                return false;

            return objQUANOMEXSystemMan.EnableZone(bEnable, 0, zone.ZoneNumber);
        }

        /// <summary>
        /// With Id 0, the all-panels commands go to every loaded system. Otherwise the command goes
        /// to the manager of the panel's system. All calls run under the _dicSystem lock. Commands
        /// that match no branch, and panels whose system is not loaded, return true without sending
        /// anything.
        /// </summary>
        internal bool PanelCommand(Panel sc, PanelCmd cmd)
        {
            bool bCmdOk = true;
            lock (_dicSystem)
            {
                // bCmdOk is overwritten for each system, so the result is the last system's
                // result. For example, with three systems where the first returns false and the
                // last returns true, true is returned. Commands other than the five all-panels
                // commands leave it true.
                if (sc.Id == 0)     // All panels
                {
                    var systems = new List<QUANOMEXSystemMan>(_dicSystem.Values);
                    foreach (QUANOMEXSystemMan system in systems)
                    {
                        if (cmd == PanelCmd.AllPanelsReset)
                            bCmdOk = system.AllPanelsReset();
                        else if (cmd == PanelCmd.AllPanelsSilence)
                            bCmdOk = system.AllPanelsSilence();
                        else if (cmd == PanelCmd.AllPanelsEvacuate)
                            bCmdOk = system.AllPanelsEvacuate();
                        else if (cmd == PanelCmd.AllPanelsSetAlert)
                            bCmdOk = system.AllPanelsAlert(true);
                        else if (cmd == PanelCmd.AllPanelsClearAlert)
                            bCmdOk = system.AllPanelsAlert(false);
                    }
                    return bCmdOk;
                }

                // Any indivual panel
                if (_dicSystem.TryGetValue(sc.RefSystem, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                {
                    // Each individual command passes 0, rather than the panel's Id, as the
                    // manager's first argument.
                    if (cmd == PanelCmd.SilenceBuzzer)
                        return objQUANOMEXSystemMan.SilenceBuzzer(0);

                    if (cmd == PanelCmd.ResetPanel)
                        return objQUANOMEXSystemMan.ResetPanel(0);

                    if (cmd == PanelCmd.EvacuateEN54Toggle)
                        return objQUANOMEXSystemMan.EvacuateToggle(0);

                    if (cmd == PanelCmd.SilenceAlarmsEN54)
                        return objQUANOMEXSystemMan.SilenceAlarms(0);

                    if (cmd == PanelCmd.SetAlert)
                        return objQUANOMEXSystemMan.PanelAlert(true, 0);

                    if (cmd == PanelCmd.ClearAlert)
                        return objQUANOMEXSystemMan.PanelAlert(false, 0);

                    if (cmd == PanelCmd.CycleFireSignals)
                        return objQUANOMEXSystemMan.CycleFireSignals(0);

                    if (cmd == PanelCmd.CycleFaultSignals)
                        return objQUANOMEXSystemMan.CycleFaultSignals(0);

                    if (cmd == PanelCmd.CycleTestSignals)
                        return objQUANOMEXSystemMan.CycleTestSignals(0);

                    if (cmd == PanelCmd.CycleDisbaledSignals)
                        return objQUANOMEXSystemMan.CycleDisabledSignals(0);

                    if (cmd == PanelCmd.AuxRelayToggle)
                        return objQUANOMEXSystemMan.AuxRelayToggle(0);

                    if (cmd == PanelCmd.SoundersToggle)
                        return objQUANOMEXSystemMan.SoundersToggle(0);

                    if (cmd == PanelCmd.SelectedDetectorsToggle)
                        return objQUANOMEXSystemMan.SelectedDetectorsToggle(0);

                    if (cmd == PanelCmd.DelayActiveToggle)
                        return objQUANOMEXSystemMan.DelaysActiveToggle(0);

                    // New commands, frontpanel emulation
                    if (cmd == PanelCmd.KeyUp)
                        return objQUANOMEXSystemMan.SendkeyDepression(0, 1);

                    // Front-panel keys map to codes in order: up 1, down 2, left 3, right 4,
                    // backspace 5, enter 6, escape 7.
                    if (cmd == PanelCmd.KeyDown)
                        return objQUANOMEXSystemMan.SendkeyDepression(0, 2);

                    if (cmd == PanelCmd.KeyLeft)
                        return objQUANOMEXSystemMan.SendkeyDepression(0, 3);

                    if (cmd == PanelCmd.KeyRight)
                        return objQUANOMEXSystemMan.SendkeyDepression(0, 4);

                    if (cmd == PanelCmd.KeyBackSpace)
                        return objQUANOMEXSystemMan.SendkeyDepression(0, 5);

                    if (cmd == PanelCmd.KeyEnter)
                        return objQUANOMEXSystemMan.SendkeyDepression(0, 6);

                    if (cmd == PanelCmd.KeyEscape)
                        return objQUANOMEXSystemMan.SendkeyDepression(0, 7);
                }
                return bCmdOk;
            }
        }

        #region Scanning

        /// <summary>
        /// Probes every address of one loop, or of all loops, of a panel and sends each result to
        /// the client through CallBackDeviceInfo. It then sends a final call with a default
        /// DeviceExt and true to mark the end. The stop flag in _dicScanning is checked before each
        /// address; when a stop is seen, the thread removes its entry so that callers waiting on it
        /// can continue.
        /// </summary>
        private void PanelScanWorkThread(QUANOMEXSystemMan conn, Panel panel, int nLoop)
        {
            // Loop though depending on the panel type and loop definitions.
            int nLoopFirst = nLoop == -1 ? QUANOMEXSystemMan.GetLoopFirstNumber((QUANOMEXSystemMan.PanelType)panel.PanType) : nLoop;
            // An nLoop of -1 selects the whole loop range for the panel type, and any other value
            // scans that loop only. For example, a type whose loops run from 1 to 2 with a last
            // address of 10 probes 20 addresses.
            int nLoopLast = nLoop == -1 ? QUANOMEXSystemMan.GetLoopLastNumber((QUANOMEXSystemMan.PanelType)panel.PanType) : nLoop;
            int nMaxDevice = QUANOMEXSystemMan.GetDeviceLastAddress((QUANOMEXSystemMan.PanelType)panel.PanType);

            bool bStopped = false;
            // bStopped ends the outer loop, because the inner break alone would only move on to
            // the next loop.
            for (nLoop = nLoopFirst; nLoop <= nLoopLast && !bStopped; nLoop++)
            {
                for (int nDevice = 1; nDevice <= nMaxDevice; nDevice++)
                {
                    lock (_dicScanning)
                    {
                        // A missing entry is not treated as a stop, so scanning continues.
                        if (_dicScanning.TryGetValue(conn.SystemId, out bool bScan))
                        {
                            if (!bScan)
                            {
                                _dicScanning.Remove(conn.SystemId);
                                bStopped = true;
                                break;
                            }
                        }
                    }

                    // Real panel scanning
                    bool bIsolated = false;
                    int nAnalogValue = 0;
                    var DevX = new DeviceExt();
                    DevX.Device = new Device();
                    DevX.Device.Loop = nLoop;
                    DevX.Device.Address = nDevice;
                    DevX.Device.RefPanel = panel.Id;

                    QUANOMEXSystemMan.DeviceType devType = QUANOMEXSystemMan.DeviceType.NotFitted;
                    // When GetDeviceInfo fails, the type stays whatever a new Device starts with,
                    // and the address is still reported to the client.
                    if (conn.GetDeviceInfo(panel.Id, nLoop, nDevice, ref DevX.AnalogValue, ref bIsolated, ref devType, ref nAnalogValue))
                        DevX.Device.DevType = (DeviceType)devType;

                    // Isolation takes priority. Status is read only for fitted devices, and it
                    // stays at the new Device's default if that read fails.
                    if (bIsolated)
                        DevX.Device.Status = DeviceStatus.Isolated;
                    else if (DevX.Device.DevType != DeviceType.NotFitted)
                    {
                        QUANOMEXSystemMan.DeviceStatus devstat = QUANOMEXSystemMan.DeviceStatus.Unknown;
                        if (conn.GetDeviceStatus(panel.Id, nLoop, nDevice, ref devstat))
                            DevX.Device.Status = (DeviceStatus)devstat;
                    }

                    // Callback
                    _srvCore._srvWCF.CallBackDeviceInfo(DevX, false);
                }
            }

            // The end marker is sent whether the scan ran to completion or was stopped.
            _srvCore._srvWCF.CallBackDeviceInfo(default(DeviceExt), true);

            Trace.TraceInformation("SrvPanel.PanelScanWorkThread: {0} '{1}' - finished.", panel.PanelNumber, panel.Description);
            // Remove does nothing when the stop path already removed the entry. On a full run,
            // this removal is what lets the system accept its next scan.
            lock (_dicScanning)
                _dicScanning.Remove(conn.SystemId);
        }

        /// <summary>
        /// Allows one scan per system at a time, so an existing entry, whether running or still
        /// stopping, makes the request return false. The entry is added under the lock before the
        /// thread starts, so two concurrent starts cannot both succeed. Also returns false when no
        /// loaded system holds the panel.
        /// </summary>
        internal bool PanelScanStart(Panel panel, int nLoop)
        {
            if (!GetSystemForPanel(panel.Id, out QUANOMEXSystemMan conn))
                return false;

            lock (_dicScanning)
            {
                if (_dicScanning.TryGetValue(conn.SystemId, out bool bScan))
                    return false;

                _dicScanning.Add(conn.SystemId, true);
            }

            Trace.TraceInformation("SrvPanel.PanelScanStart: {0} '{1}' - Started.", panel.PanelNumber, panel.Description);
            new System.Threading.Thread(() =>
            {
                PanelScanWorkThread(conn, panel, nLoop);
            }).Start();

            return true;
        }

        /// <summary>
        /// Asks the system's scan to stop and waits up to 1000 × 10 ms, about 10 seconds, for the
        /// scan thread to remove its entry. Returns true in every case, including when no scan is
        /// running, the panel is unknown or the wait runs out.
        /// </summary>
        internal bool PanelScanStop(Panel panel)
        {
            if (!GetSystemForPanel(panel.Id, out QUANOMEXSystemMan System))
                return true;

            lock (_dicScanning)
            {
                if (!_dicScanning.TryGetValue(System.SystemId, out bool bScan))
                    return true;
                Trace.TraceInformation("SrvPanel.PanelScanStop: {0} '{1}' - Requested to stop.", panel.PanelNumber, panel.Description);
                _dicScanning[System.SystemId] = false;
            }

            for (int nLoops = 0; nLoops < 1000; nLoops++)
            {
                lock (_dicScanning)
                {
                    if (!_dicScanning.TryGetValue(System.SystemId, out bool bScan))
                        break;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        #region RealTimeInfo
        /// <summary>
        /// Per-device thread control. An entry is present while a real-time thread lives; true
        /// keeps it reading and false asks it to stop.
        /// </summary>
        Dictionary<long, bool> _dicRealTimeInfo = new Dictionary<long, bool>();     // Device => stop control
        /// <summary>
        /// Per-device count of clients that asked for real-time data. Both dictionaries are changed
        /// only under the _dicRealTimeInfo lock.
        /// </summary>
        Dictionary<long, int> _dicRealTimeCount = new Dictionary<long, int>();      // Device => Count
        /// <summary>
        /// Reads the device's analog value from the panel about once per PoolingDeviceAV
        /// milliseconds and sends each successful read to the client. One DeviceExt is reused, with
        /// its AnalogValue refreshed in place. The thread ends once its flag in _dicRealTimeInfo
        /// turns false or the entry is gone.
        /// </summary>
        private void DeviceRealTimeInfoWorkThread(QUANOMEXSystemMan conn, Device dev)
        {
            bool bRun = true;
            var devExt = new DeviceExt();
            devExt.Device = dev;
            while (bRun)
            {
                // The wait is split into 100 ms slices so a stop request is seen quickly. For
                // example, PoolingDeviceAV = 2000 gives 20 slices, about 2 seconds between reads.
                // Values under 100 give one slice, so the stop flag is still checked.
                for (int nWaitLoop = 0; nWaitLoop < Math.Max(1, _srvCore._settings.PoolingDeviceAV / 100) && bRun; nWaitLoop++)
                {
                    System.Threading.Thread.Sleep(100);
                    lock (_dicRealTimeInfo)
                    {
                        // TryGetValue sets bRun to false when the entry is missing, so that case
                        // also ends the thread, without any removal.
                        if (_dicRealTimeInfo.TryGetValue(dev.Id, out bRun))
                        {
                            // Removing the entry tells DeviceRealTimeInfo that the thread has
                            // finished. A start that came before this has set the flag back.
                            if (!bRun)
                            {
                                _dicRealTimeInfo.Remove(dev.Id);
                                break;
                            }
                        }
                    }
                }
                if (!bRun)
                    break;

                // Get information from panel
                bool bIsolated = false;
                int nAnalogValue = 0;
                QUANOMEXSystemMan.DeviceType devType = QUANOMEXSystemMan.DeviceType.NotFitted;
                // A failed read sends nothing, and the loop waits for the next period.
                if (conn.GetDeviceInfo(dev.RefPanel, dev.Loop, dev.Address, ref devExt.AnalogValue, ref bIsolated, ref devType, ref nAnalogValue))
                    _srvCore._srvWCF.CallBackDeviceInfo(devExt, false);
            }
            Trace.TraceInformation("SrvPanel.DeviceRealTimeInfo: {0} - Loop {1} - Address {2} - Stopped.", dev.Id, dev.Loop, dev.Address);
        }

        /// <summary>
        /// Starts and stops a device's real-time thread with a reference count. For example, two
        /// starts give a count of 2 and one thread; the first stop lowers the count to 1 and the
        /// thread keeps running; the second stop sets the flag false, drops the count and waits up
        /// to about 10 seconds. A stop with no count returns true at once, and an unknown panel
        /// returns false.
        /// </summary>
        internal bool DeviceRealTimeInfo(Device dev, bool bStart)
        {
            if (!GetSystemForPanel(dev.RefPanel, out QUANOMEXSystemMan conn))
                return false;

            lock (_dicRealTimeInfo)
            {
                if (bStart)
                {
                    // The stop path removes the count when it reaches zero, so a stored positive
                    // count means a thread is already serving this device and only the count
                    // grows.
                    if (_dicRealTimeCount.TryGetValue(dev.Id, out int nRealTimeCount) && nRealTimeCount > 0)
                    {
                        _dicRealTimeCount[dev.Id] = ++nRealTimeCount;
                        return true;
                    }
                    _dicRealTimeCount.Add(dev.Id, 1);
                    // A thread told to stop that has not ended yet takes the request back.
                    if (_dicRealTimeInfo.ContainsKey(dev.Id))
                    {
                        _dicRealTimeInfo[dev.Id] = true;
                        return true;
                    }
                    _dicRealTimeInfo.Add(dev.Id, true);
                }
                else
                {
                    if (!_dicRealTimeCount.TryGetValue(dev.Id, out int nRealTimeCount))
                        return true;

                    nRealTimeCount--;
                    if (nRealTimeCount > 0)
                    {
                        _dicRealTimeCount[dev.Id] = nRealTimeCount;
                        return true;
                    }

                    Trace.TraceInformation("SrvPanel.DeviceRealTimeInfo: {0} - Loop {1} - Address {2} - Requested to stop.", dev.Id, dev.Loop, dev.Address);
                    // The flag is set to false rather than removed, so the thread can see the stop
                    // and remove the entry itself, which is the signal the wait below watches for.
                    _dicRealTimeInfo[dev.Id] = false;
                    _dicRealTimeCount.Remove(dev.Id);
                }
            }

            if (bStart)
            {
                Trace.TraceInformation("SrvPanel.DeviceRealTimeInfo: {0} - Loop {1} - Address {2} - Started.", dev.Id, dev.Loop, dev.Address);
                // The thread starts outside the lock. Its entry already exists, so a stop arriving
                // in the meantime still finds the flag to clear.
                new System.Threading.Thread(() =>
                {
                    DeviceRealTimeInfoWorkThread(conn, dev);
                }).Start();
            }
            else
            {
                // Wait for the thread to end
                for (int nRetry = 0; nRetry < 1000; nRetry++)
                {
                    // Stops waiting once the thread removes its entry, or after about 10 seconds.
                    // If a new start revives the entry during the wait, the entry stays present
                    // and the wait runs its full length.
                    lock (_dicRealTimeInfo)
                        if (!_dicRealTimeInfo.TryGetValue(dev.Id, out bool bValue))
                            break;
                    System.Threading.Thread.Sleep(10);
                }
            }
            return true;
        }
        #endregion

        #endregion

        #region Status

        /// <summary>
        /// Counts display-feed clients per panel, while the manager holds a single
        /// PanelDisplayUpdate switch for the whole system. Enabling from zero turns the switch on
        /// and stores 1, and later enables only raise the count. Disabling lowers the count; at
        /// zero it removes the panel's entry, and turns the switch off only if no other panel of
        /// the same system still has an entry. Unknown panels are ignored.
        /// </summary>
        internal void PanelLedDisplayStatusEnabled(long nPanelId, bool bEnable)
        {
            lock (_dicSystem)
                if (GetSystemForPanel(nPanelId, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                {
                    // A panel with no entry reads as 0. Enabling then takes the switch-on path.
                    // Disabling gives -1, which falls through to the switch-off check and a Remove
                    // that does nothing.
                    _dicPanelDisplayUpdateCount.TryGetValue(nPanelId, out int nDispUpdCount);
                    if (bEnable)
                    {
                        if (nDispUpdCount > 0)      // Apparently already enabled.
                        {
                            _dicPanelDisplayUpdateCount[nPanelId] = ++nDispUpdCount;
                            return;
                        }
                    }
                    else
                    {
                        --nDispUpdCount;
                        if (nDispUpdCount > 0)      // Still being use by other clients
                        {
                            _dicPanelDisplayUpdateCount[nPanelId] = nDispUpdCount;
                            return;
                        }
                    }

                    // No preview use, or last instance disabled on every panel of the system.
                    if (bEnable || !objQUANOMEXSystemMan.GetAllPanels().Any(p => p.PanelId != nPanelId && _dicPanelDisplayUpdateCount.ContainsKey(p.PanelId)))
                        objQUANOMEXSystemMan.PanelDisplayUpdate = bEnable;
                    if (bEnable)
                        _dicPanelDisplayUpdateCount[nPanelId] = 1;
                    else
                        _dicPanelDisplayUpdateCount.Remove(nPanelId);
                }
        }

        /// <summary>
        /// Fills a display snapshot of one panel from the manager's copy and returns true. When the
        /// core status is below 90, the panel is not loaded, or the manager has no copy, the caller
        /// gets the default status with 32 zeroed zone LEDs and four null LCD rows.
        /// </summary>
        internal bool GetPanelLedDisplayStatus(long nPanelId, out PanelLedDisplayStatus status)
        {
            status = new PanelLedDisplayStatus();
            status.LedZoneFire = new int[32];
            status.LCDText = new char[4][];

            // If Not Ready.
            if ((int)_srvCore._calm.Status < 90)
                return true;

            lock (_dicSystem)
                if (GetSystemForPanel(nPanelId, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                {
                    var quanomexDisplay = new QUANOMEXPanel();
                    if (objQUANOMEXSystemMan.GetPanel(nPanelId, ref quanomexDisplay))
                    {
                        // A disconnected system reports only NoConnection, and the LED and text
                        // fields keep their defaults.
                        if (!objQUANOMEXSystemMan.IsConnected)
                        {
                            status.Status = PanelStatus.NoConnection;
                            return true;
                        }
                        else if (quanomexDisplay.Fire.Status || quanomexDisplay.SoundAlarmsOn.Status)
                            status.Status = PanelStatus.Fire;
                        else if (quanomexDisplay.PreAlarm.Status)
                            status.Status = PanelStatus.PreAlarm;
                        else if (quanomexDisplay.Fault.Status)
                            status.Status = PanelStatus.Fault;
                        else
                            status.Status = PanelStatus.Normal;
                        // The summary status above ranks Fire or sounding alarms first, then
                        // PreAlarm, then Fault, and otherwise Normal. The individual flags below
                        // are copied as they are, so more than one condition can show at the same
                        // time.
                        status.SoundAlarmsOn = quanomexDisplay.SoundAlarmsOn.Status;
                        status.Disabled = quanomexDisplay.Disabled.Status;
                        status.Test = quanomexDisplay.Test.Status;
                        status.Fire = quanomexDisplay.Fire.Status;
                        status.PreAlarm = quanomexDisplay.PreAlarm.Status;
                        status.Fault = quanomexDisplay.Fault.Status;
                        status.LedFireBrigadeAck = quanomexDisplay.LedFireBrigadeAck;
                        status.LedAlarmSilence = quanomexDisplay.LedAlarmSilence;
                        status.LedAlarmFault = quanomexDisplay.LedAlarmFault;
                        status.LedDisableAuxiliary = quanomexDisplay.LedDisableAuxiliary;
                        status.LedDisableSounders = quanomexDisplay.LedDisableSounders;
                        status.LedDisableSelectedDetectors = quanomexDisplay.LedDisableSelectedDetectors;
                        status.LedDelaysActive = quanomexDisplay.LedDelaysActive;
                        status.LedFireQueue = quanomexDisplay.LedFireQueue;
                        status.LedFaultQueue = quanomexDisplay.LedFaultQueue;
                        status.LedSystemOn = quanomexDisplay.LedSystemOn;
                        status.LedTestQueue = quanomexDisplay.LedTestQueue;
                        status.LedDisabledQueue = quanomexDisplay.LedDisabledQueue;
                        status.LedSupplyFault = quanomexDisplay.LedSupplyFault;
                        status.LedSpare = quanomexDisplay.LedSpare;
                        // Exactly 32 zone LEDs are copied into the array allocated above, so the
                        // panel's LedZoneFire must hold at least 32 entries.
                        Array.Copy(quanomexDisplay.LedZoneFire, status.LedZoneFire, 32);
                        status.LCDText[0] = quanomexDisplay.LCDText[0];
                        status.LCDText[1] = quanomexDisplay.LCDText[1];
                        status.LCDText[2] = quanomexDisplay.LCDText[2];
                        status.LCDText[3] = quanomexDisplay.LCDText[3];
                    }
                }
            return true;
        }

        /// <summary>
        /// Uses the same ranking as the display snapshot: Fire or sounding alarms, then PreAlarm,
        /// then Fault, otherwise Normal. Returns NoConnection when the core status is below 90, the
        /// panel is not loaded, its system is disconnected or the manager has no copy of the panel.
        /// Always returns true.
        /// </summary>
        internal bool GetPanelStatus(Panel sc, ref PanelStatus status)
        {
            if ((int)_srvCore._calm.Status < 90)
            {
                status = PanelStatus.NoConnection;
                return true;
            }

            status = PanelStatus.NoConnection;
            lock (_dicSystem)
                if (GetSystemForPanel(sc.Id, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                {
                    if (!objQUANOMEXSystemMan.IsConnected)
                        return true;

                    var quanomexPan = new QUANOMEXPanel();
                    if (objQUANOMEXSystemMan.GetPanel(sc.Id, ref quanomexPan))
                    {
                        if (quanomexPan.Fire.Status || quanomexPan.SoundAlarmsOn.Status)
                            status = PanelStatus.Fire;
                        else if (quanomexPan.PreAlarm.Status)
                            status = PanelStatus.PreAlarm;
                        else if (quanomexPan.Fault.Status)
                            status = PanelStatus.Fault;
                        else
                            status = PanelStatus.Normal;
                    }
                }
            return true;
        }

        /// <summary>
        /// Derives a zone's status from the fire-LED array of the system's first panel. For
        /// example, ZoneNumber 3 reads LedZoneFire[2], and any positive value means Fire. Returns
        /// false only when the zone's system is not loaded. The status is Unknown before readiness
        /// or while disconnected, and otherwise Normal unless that LED is lit; zone numbers past
        /// the array's length stay Normal.
        /// </summary>
        internal bool GetZoneStatus(Zone zd, ref DeviceStatus status)
        {
            status = DeviceStatus.Unknown;

            // If Not Ready.
            if ((int)_srvCore._calm.Status < 90)
                return true;

            QUANOMEXSystemMan objQUANOMEXSystemMan;
            lock (_dicSystem)
                if (!_dicSystem.TryGetValue(zd.RefSystem, out objQUANOMEXSystemMan))
                    return false;

            if (!objQUANOMEXSystemMan.IsConnected)
                return true;

            status = DeviceStatus.Normal;

            // Find the Zone Status in one of the connected panels
            if (objQUANOMEXSystemMan.GetAllPanels().Count > 0)
            {
                var pan = objQUANOMEXSystemMan.GetAllPanels()[0];
                if (zd.ZoneNumber <= pan.LedZoneFire.GetLength(0) && pan.LedZoneFire[zd.ZoneNumber - 1] > 0)
                    status = DeviceStatus.Fire;
            }

            return true;
        }

        /// <summary>
        /// Fills the device's loop, address, types, status and last analog value from the manager's
        /// copy of its panel, found by the device's database Id. The status stays Unknown if the
        /// core is below 90 or the panel or device is not found. Always returns true, so callers
        /// must check the status rather than the result.
        /// </summary>
        internal bool GetDeviceStatus(ref DeviceExt sdx)
        {
            sdx.Device.Status = DeviceStatus.Unknown;

            // If Not Ready.
            if ((int)_srvCore._calm.Status < 90)
                return true;

            lock (_dicSystem)
                if (GetSystemForPanel(sdx.Device.RefPanel, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                {
                    var quanomexPan = new QUANOMEXPanel();
                    if (objQUANOMEXSystemMan.GetPanel(sdx.Device.RefPanel, ref quanomexPan))
                    {
                        if (quanomexPan.GetDeviceStatus(sdx.Device.Id, out QUANOMEXPanel.DeviceData x))
                        {
                            sdx.Device.Address = x.Address;
                            sdx.Device.Loop = x.Loop;
                            sdx.Device.DevType = (DeviceType)x.DevType;
                            sdx.Device.DevTypeDetected = (DeviceType)x.DevTypeDetected;
                            // A disconnected system reports Unknown instead of the last stored
                            // device status.
                            sdx.Device.Status = (DeviceStatus)(objQUANOMEXSystemMan.IsConnected ? (int)x.DevStatus : (int)DeviceStatus.Unknown);
                            sdx.AnalogValue = x.LastAV;
                            return true;
                        }
                    }
                }
            return true;
        }

        /// <summary>
        /// Appends one DeviceExt per device to list without clearing it first. nPanelId 0 covers
        /// every panel of every loaded system; any other value covers just that panel. nZoneId 0
        /// keeps all zones; any other value keeps only devices in that zone. Status becomes Unknown
        /// while the owning system is disconnected, and list is left unchanged when the core status
        /// is below 90.
        /// </summary>
        internal bool GetDevicesStatus(long nPanelId, long nZoneId, ref List<DeviceExt> list)
        {
            // If Not Ready.
            if ((int)_srvCore._calm.Status < 90)
                return true;

            if (nPanelId == 0) // For all systems / panels
            {
                lock (_dicSystem)
                    foreach (var system in new List<QUANOMEXSystemMan>(_dicSystem.Values))
                    {
                        foreach (var panel in system.GetAllPanels())
                        {
                            var DevList = new List<QUANOMEXPanel.DeviceData>();
                            // The single-panel branch below calls GetDevicesStatus with the same
                            // four false flags, so both branches build entries the same way.
                            panel.GetDevicesStatus(false, false, false, false, ref DevList);
                            foreach (var dev in DevList)
                            {
                                if (nZoneId == 0 || nZoneId == dev.ZoneId)
                                {
                                    // Extended Device Information
                                    DeviceExt sd = default;
                                    sd.Device = default;
                                    sd.Device.Id = dev.Id;
                                    sd.Device.Address = dev.Address;
                                    sd.Device.DevType = (DeviceType)dev.DevType;
                                    sd.Device.DevTypeDetected = (DeviceType)dev.DevTypeDetected;
                                    sd.Device.Loop = dev.Loop;
                                    sd.Device.RefPanel = panel.PanelId;
                                    sd.Device.RefZone = dev.ZoneId;
                                    sd.Device.Status = (DeviceStatus)(system.IsConnected ? (int)dev.DevStatus : (int)DeviceStatus.Unknown);
                                    sd.AnalogValue = dev.LastAV;
                                    list.Add(sd); // add regardless, can send extra info later.
                                }
                            }
                        }
                    }
                return true;
            }

            // For a single panel
            lock (_dicSystem)
                if (GetSystemForPanel(nPanelId, out QUANOMEXSystemMan objQUANOMEXSystemMan))
                {
                    var quanomexPan = new QUANOMEXPanel();
                    if (objQUANOMEXSystemMan.GetPanel(nPanelId, ref quanomexPan))
                    {
                        var DevList = new List<QUANOMEXPanel.DeviceData>();
                        quanomexPan.GetDevicesStatus(false, false, false, false, ref DevList);
                        foreach (QUANOMEXPanel.DeviceData x in DevList)
                        {
                            if (nZoneId == 0 || nZoneId == x.ZoneId)
                            {
                                // Extended Device Information
                                DeviceExt sd = default;
                                sd.Device = default;
                                sd.Device.Id = x.Id;
                                sd.Device.Address = x.Address;
                                sd.Device.DevType = (DeviceType)x.DevType;
                                sd.Device.DevTypeDetected = (DeviceType)x.DevTypeDetected;
                                sd.Device.Loop = x.Loop;
                                sd.Device.RefPanel = nPanelId;
                                sd.Device.RefZone = x.ZoneId;
                                sd.Device.Status = (DeviceStatus)(objQUANOMEXSystemMan.IsConnected ? (int)x.DevStatus : (int)DeviceStatus.Unknown);
                                sd.AnalogValue = x.LastAV;
                                list.Add(sd); // add regardless, can send extra info later.
                            }
                        }
                        return true;
                    }
                }
            return true;
        }
        #endregion

        /// <summary>
        /// A panel marked SoftDisabled is removed from its manager, and any other status reloads it
        /// from the database through LoadPanel.
        /// </summary>
        internal void SoftEnablePanel(Panel obj)
        {
            Trace.TraceWarning("Panel " + obj.Description + ((obj.Status == PanelStatus.SoftDisabled) ? " disabled from software." : " enabled in software."));
            if (obj.Status == PanelStatus.SoftDisabled)
                UnloadPanel(obj.Id);
            else
                LoadPanel(obj);
        }

        /// <summary>
        /// Handles each element event from a manager. Where the case calls for it, a persistent
        /// event is recorded through GenerateEvent; the event is then queued so that WorkThread can
        /// notify the core. Device events for unknown or SoftDisabled devices return early and are
        /// not queued, while all other events, including cases that record nothing, are queued.
        /// </summary>
        private void EventElement(QUANOMEXSystemMan.EventBase ev)
        {
            if (ev.EventSourceType == QUANOMEXSystemMan.EventSourceType.Panel)
            {
                var panEvent = (QUANOMEXSystemMan.EventPanel)ev;
                // A panel-type report takes priority. It records a change event and stores the
                // reported type on the panel record, and no status or message event is recorded
                // for the same report.
                if (panEvent.PanTypeValid)
                {
                    GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_Changed", "SrvPanel_PanelTypeUpdate", EventType.Warning);

                    // Update property on the database
                    if (_srvCore.QueryPanel(panEvent.PanelId, out Panel pan))
                    {
                        pan.PanType = (PanelType)panEvent.PanType;
                        _srvCore.InsertUpdatePanel(pan, false, out long nPanId, default(User));
                    }
                }
                else if (panEvent.MessageId == 0)
                {
                    // A MessageId of 0 marks a plain status change, and statuses other than these
                    // four record nothing.
                    if (panEvent.Status == QUANOMEXSystemMan.PanelStatus.Fault)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_Fault", "SrvPanel_PanelFault", EventType.Warning);
                    else if (panEvent.Status == QUANOMEXSystemMan.PanelStatus.Fire)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_Fire", "SrvPanel_PanelFire", EventType.Alarm);
                    else if (panEvent.Status == QUANOMEXSystemMan.PanelStatus.Normal)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_Normal", "SrvPanel_PanelNormal", EventType.Event);
                    else if (panEvent.Status == QUANOMEXSystemMan.PanelStatus.PreAlarm)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_PreAlarm", "SrvPanel_PanelPreAlarm", EventType.Warning);
                }
                else if (panEvent.MessageId > 0)
                {
                    // Only the listed ids record an event, each under its own details key. Other
                    // positive ids, such as 1 or 5, record nothing but are still queued.
                    if (panEvent.MessageId == 2)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_2", EventType.Warning);
                    else if (panEvent.MessageId == 3)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_3", EventType.Warning);
                    else if (panEvent.MessageId == 4)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_4", EventType.Warning);
                    else if (panEvent.MessageId == 8)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_8", EventType.Warning);
                    else if (panEvent.MessageId == 9)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_9", EventType.Warning);
                    else if (panEvent.MessageId == 10)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_10", EventType.Warning);
                    else if (panEvent.MessageId == 11)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_11", EventType.Warning);
                    else if (panEvent.MessageId == 12)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_12", EventType.Warning);
                    else if (panEvent.MessageId == 13)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_13", EventType.Warning);
                    else if (panEvent.MessageId == 14)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_14", EventType.Warning);
                    else if (panEvent.MessageId == 15)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_15", EventType.Warning);
                    else if (panEvent.MessageId == 16)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_16", EventType.Warning);
                    else if (panEvent.MessageId == 17)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_17", EventType.Warning);
                    else if (panEvent.MessageId == 18)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_18", EventType.Warning);
                    else if (panEvent.MessageId == 19)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_19", EventType.Warning);
                    else if (panEvent.MessageId == 20)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_20", EventType.Warning);
                    else if (panEvent.MessageId == 21)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_21", EventType.Warning);
                    else if (panEvent.MessageId == 22)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_22", EventType.Warning);
                    else if (panEvent.MessageId == 23)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_23", EventType.Warning);
                    else if (panEvent.MessageId == 24)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_24", EventType.Warning);
                    else if (panEvent.MessageId == 25)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_25", EventType.Warning);
                    else if (panEvent.MessageId == 26)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_26", EventType.Warning);
                    else if (panEvent.MessageId == 27)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_27", EventType.Warning);
                    else if (panEvent.MessageId == 28)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_28", EventType.Warning);
                    else if (panEvent.MessageId == 29)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_29", EventType.Warning);
                    else if (panEvent.MessageId == 30)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_30", EventType.Warning);
                    else if (panEvent.MessageId == 31)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_31", EventType.Warning);
                    else if (panEvent.MessageId == 32)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_32", EventType.Warning);
                    else if (panEvent.MessageId == 33)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_33", EventType.Warning);
                    else if (panEvent.MessageId == 34)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_34", EventType.Warning);
                    else if (panEvent.MessageId == 35)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_35", EventType.Warning);
                    else if (panEvent.MessageId == 36)
                        GenerateEvent(panEvent.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_36", EventType.Warning);
                }
            }
            else if (ev.EventSourceType == QUANOMEXSystemMan.EventSourceType.Device)
            {
                var devEvent = (QUANOMEXSystemMan.EventDevice)ev;
                // The database record is needed to check software disabling. Unknown devices are
                // traced and dropped before queueing.
                if (!_srvCore.QueryDevice(devEvent.DeviceId, out Device dev))
                {
                    Trace.TraceWarning("SrvPanel.EventElement: EventDevice on unknown device!");
                    return;
                }

                // If this is a soft disble device, no events should be noticed
                if (dev.Status == DeviceStatus.SoftDisabled)
                    return;

                // Events without a valid status record nothing but are still queued for
                // WorkThread.
                if (devEvent.DevStatusValid)
                {
                    if (devEvent.Status == QUANOMEXSystemMan.DeviceStatus.Changed)
                        GenerateEvent(devEvent.PanelId, 0, devEvent.DeviceId, "SrvPanel_Changed", "SrvPanel_DeviceChanged", EventType.Warning);
                    else if (devEvent.Status == QUANOMEXSystemMan.DeviceStatus.Fault)
                        GenerateEvent(devEvent.PanelId, 0, devEvent.DeviceId, "SrvPanel_Fault", "SrvPanel_DeviceFault", EventType.Warning);
                    else if (devEvent.Status == QUANOMEXSystemMan.DeviceStatus.Fire)
                        GenerateEvent(devEvent.PanelId, 0, devEvent.DeviceId, "SrvPanel_Fire", "SrvPanel_DeviceFire", EventType.Alarm);
                    else if (devEvent.Status == QUANOMEXSystemMan.DeviceStatus.Initialising)
                        GenerateEvent(devEvent.PanelId, 0, devEvent.DeviceId, "SrvPanel_Init", "SrvPanel_DeviceInit", EventType.Warning);
                    else if (devEvent.Status == QUANOMEXSystemMan.DeviceStatus.Normal)
                        GenerateEvent(devEvent.PanelId, 0, devEvent.DeviceId, "SrvPanel_Normal", "SrvPanel_DeviceNormal", EventType.Event);
                    else if (devEvent.Status == QUANOMEXSystemMan.DeviceStatus.PreAlarm)
                        GenerateEvent(devEvent.PanelId, 0, devEvent.DeviceId, "SrvPanel_PreAlarm", "SrvPanel_DevicePreAlarm", EventType.Alarm);
                    else if (devEvent.Status == QUANOMEXSystemMan.DeviceStatus.Removed)
                        GenerateEvent(devEvent.PanelId, 0, devEvent.DeviceId, "SrvPanel_Removed", "SrvPanel_DeviceRemoved", EventType.Warning);
                    else if (devEvent.Status == QUANOMEXSystemMan.DeviceStatus.Isolated)
                        GenerateEvent(devEvent.PanelId, 0, devEvent.DeviceId, "SrvPanel_Disabled", "SrvPanel_DeviceDisabled", EventType.Warning);
                }
            }
            else if (ev.EventSourceType == QUANOMEXSystemMan.EventSourceType.Zone)
            {
                var zoneEvent = (QUANOMEXSystemMan.EventZone)ev;
                // The zone is found by system Id and zone number. Only the first match is used,
                // and no match records nothing. Any status other than Fire is recorded as the zone
                // returning to normal.
                _srvCore.QueryZone("RefSystem=" + zoneEvent.SystemId.ToString() + " AND ZoneNumber=" + zoneEvent.ZoneNumber.ToString(), out List<Zone> zones);
                if (zones.Count > 0)
                {
                    if (zoneEvent.Status == QUANOMEXSystemMan.DeviceStatus.Fire)
                        GenerateEvent(0, zones[0].Id, 0, "SrvPanel_Fire", "SrvPanel_ZoneFire", EventType.Alarm);
                    else
                        GenerateEvent(0, zones[0].Id, 0, "SrvPanel_Normal", "SrvPanel_ZoneNormal", EventType.Event);
                }
            }

            // The event is queued after it is recorded, and WorkThread, which wakes every 50 ms,
            // sends the core notification later on its own thread.
            lock (_listPendingEvents)
            {
                _listPendingEvents.Add(ev);
            }
        }

        /// <summary>
        /// Spreads a connection state change to one recorded event per panel of the system, pairing
        /// a shared description key with a details key for each case. Other connection states
        /// record nothing. Exceptions are traced and not rethrown, so they do not reach the manager
        /// that raised the event.
        /// </summary>
        private void EventConnection(QUANOMEXSystemMan system, QUANOMEXSystemConn.EventConnectionType ev)
        {
            try
            {
                foreach (QUANOMEXPanel pan in system.GetAllPanels())
                {
                    Console.WriteLine("Panel " + pan.PanelNumber + " " + ev.ToString());
                    // Only generate events.
                    if (ev == QUANOMEXSystemConn.EventConnectionType.Connected)
                        GenerateEvent(pan.PanelId, 0, 0, "SrvPanel_CommStartDesc", "SrvPanel_CommStartDetails", EventType.Event);
                    else if (ev == QUANOMEXSystemConn.EventConnectionType.ConnetionLost)
                        GenerateEvent(pan.PanelId, 0, 0, "SrvPanel_CommFailDesc", "SrvPanel_CommFailDetails", EventType.Warning);
                    else if (ev == QUANOMEXSystemConn.EventConnectionType.Reconnected)
                        GenerateEvent(pan.PanelId, 0, 0, "SrvPanel_CommStartDesc", "SrvPanel_CommRecovDetails", EventType.Event);
                    else if (ev == QUANOMEXSystemConn.EventConnectionType.UnableToConnect)
                        GenerateEvent(pan.PanelId, 0, 0, "SrvPanel_CommFailDesc", "SrvPanel_CommFailUnableToConnect", EventType.Warning);
                    else if (ev == QUANOMEXSystemConn.EventConnectionType.ConnectedButNoReply)
                        GenerateEvent(pan.PanelId, 0, 0, "SrvPanel_CommFailDesc", "SrvPanel_CommFailPossibleWrongBMS", EventType.Warning);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("SrvPanel.EventConnection: Exception " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards the manager's scan-completed signal to the core as an overall-status
        /// notification for that system.
        /// </summary>
        private void EventDeviceScanCompleted(QUANOMEXSystemMan system)
        {
            _srvCore.NotifyOverallStatus(system.SystemId);
        }

        /// <summary>
        /// Builds an event stamped with the local current time and passes it to the core. Callers
        /// pass 0 for the panel, zone or device reference that does not apply. Returns false only
        /// when building or storing throws, after tracing the message.
        /// </summary>
        private bool GenerateEvent(long nRefPanel, long nRefZone, long nRefDevice, string sEvtDescription, string sEvtDetails, EventType evtType)
        {
            try
            {
                Event evt = new Event
                {
                    Type = evtType,
                    DateTime = DateTime.Now,
                    Description = sEvtDescription,
                    Details = sEvtDetails,
                    RefPanel = nRefPanel,
                    RefZone = nRefZone,
                    RefDevice = nRefDevice
                };
                _srvCore.NewEvent(evt);
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvPanel.GenerateEvent: Exception " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the list of currently active conditions from the managers' in-memory panel
        /// state rather than from stored events, and appends them to list. bAlarm selects the
        /// fire-related conditions and bFault the others; with both false, nothing is added. A
        /// disconnected system adds one no-connection entry per panel and skips that panel's other
        /// checks.
        /// </summary>
        public void GetActiveEvents(bool bAlarm, bool bFault, ref List<Event> list)
        {
            if (!bAlarm && !bFault)
                return;

            // Lets look though all known systems and panels
            lock (_dicSystem)
                foreach (var system in new List<QUANOMEXSystemMan>(_dicSystem.Values))
                {
                    // Check for active zones - just use the first panel any all defined zones for the system
                    if (system.GetAllPanels().Count > 0)
                    {
                        var pan = system.GetAllPanels()[0];
                        // Zone records are queried per system, and only when the system has at
                        // least one panel whose LED array can be read.
                        _srvCore.QueryZone("RefSystem=" + system.SystemId.ToString(), out List<Zone> zones);
                        for (int nZone = 0; nZone < pan.LedZoneFire.GetLength(0); nZone++)
                        {
                            if (pan.LedZoneFire[nZone] > 0 && bAlarm)
                            {
                                // The LED index is zero-based and zone numbers are one-based, so
                                // index 4 belongs to zone 5. The zone Id is taken from the
                                // system's zone records.
                                long nZoneId = zones.FirstOrDefault(a => a.ZoneNumber == nZone + 1).Id;
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, nZoneId, 0, "SrvPanel_Fire", "SrvPanel_ZoneFire", EventType.Alarm));
                            }
                        }
                    }

                    // Check each panel for events
                    foreach (QUANOMEXPanel pan in system.GetAllPanels())
                    {
                        // Connection loss is reported per panel with the time the system last lost
                        // its link.
                        if (!system.IsConnected)
                        {
                            if (bFault)
                                list.Add(MakeEvent(system.LastConnectionLost, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_PanelDiscted", "SrvPanel_PanelNoConn", EventType.Warning));
                        }
                        else
                        {
                            if ((pan.Fire.Status || pan.SoundAlarmsOn.Status) && bAlarm)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_Fire", "SrvPanel_PanelFire", EventType.Alarm));
                            if (pan.PreAlarm.Status && bFault)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_PreAlarm", "SrvPanel_PanelPreAlarm", EventType.Warning));
                            if (pan.Fault.Status && bFault)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_Fault", "SrvPanel_PanelFault", EventType.Warning));
                            if (pan.LedFireBrigadeAck > 0 && bFault)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_FireBrigade", "SrvPanel_FireBrigadeLed", EventType.Warning));
                            if (pan.LedAlarmSilence > 0 && bFault)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_AlarmSilence", "SrvPanel_AlarmSilenceLed", EventType.Warning));
                            if (pan.LedAlarmFault > 0 && bFault)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_AlarmFault", "SrvPanel_AlarmFaultLed", EventType.Warning));
                            // The fire-queue LED is selected by bAlarm but recorded with the
                            // Warning type.
                            if (pan.LedFireQueue > 0 && bAlarm)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_Fire", "SrvPanel_FireLed", EventType.Warning));
                            if (pan.LedFaultQueue > 0 && bFault)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_Fault", "SrvPanel_FaultLed", EventType.Warning));
                            if (pan.LedTestQueue > 0 && bFault)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_Test", "SrvPanel_TestLed", EventType.Warning));
                            if (pan.LedSupplyFault > 0 && bFault)
                                list.Add(MakeEvent(pan.Fire.LastChange, system.SystemId, pan.PanelId, 0, 0, "SrvPanel_SupplyFault", "SrvPanel_SupplyFaultLed", EventType.Warning));

                            // Device data collection
                            var DevList = new List<QUANOMEXPanel.DeviceData>();
                            // Of the devices returned, only those in Fire, PreAlarm, Fault or
                            // Removed become entries, each with its own last status-change time,
                            // and any other status is skipped.
                            pan.GetDevicesStatus(true, bAlarm, bFault, false, ref DevList);
                            foreach (QUANOMEXPanel.DeviceData x in DevList)
                            {
                                if (x.DevStatus == QUANOMEXSystemMan.DeviceStatus.Fire)
                                    list.Add(MakeEvent(x.LastStatusChange, system.SystemId, pan.PanelId, x.ZoneId, x.Id, "SrvPanel_Fire", "SrvPanel_DeviceFire", EventType.Alarm));
                                else if (x.DevStatus == QUANOMEXSystemMan.DeviceStatus.PreAlarm)
                                    list.Add(MakeEvent(x.LastStatusChange, system.SystemId, pan.PanelId, x.ZoneId, x.Id, "SrvPanel_PreAlarm", "SrvPanel_DevicePreAlarm", EventType.Warning));
                                else if (x.DevStatus == QUANOMEXSystemMan.DeviceStatus.Fault)
                                    list.Add(MakeEvent(x.LastStatusChange, system.SystemId, pan.PanelId, x.ZoneId, x.Id, "SrvPanel_Fault", "SrvPanel_DeviceFault", EventType.Warning));
                                else if (x.DevStatus == QUANOMEXSystemMan.DeviceStatus.Removed)
                                    list.Add(MakeEvent(x.LastStatusChange, system.SystemId, pan.PanelId, x.ZoneId, x.Id, "SrvPanel_Removed", "SrvPanel_DeviceRemoved", EventType.Warning));
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Builds an event for the active list without passing it to the core, so nothing is
        /// stored. Unlike GenerateEvent, it carries the system reference and the caller's
        /// timestamp.
        /// </summary>
        private Event MakeEvent(DateTime dt, long nRefSystem, long nRefPanel, long nRefZone, long nRefDevice, string sEvtDescription, string sEvtDetails, EventType evtType)
        {
            var evt = new Event();
            evt.DateTime = dt;
            evt.Type = evtType;
            evt.Description = sEvtDescription;
            evt.Details = sEvtDetails;
            evt.RefPanel = nRefPanel;
            evt.RefZone = nRefZone;
            evt.RefSystem = nRefSystem;
            evt.RefPanel = nRefPanel;
            evt.RefDevice = nRefDevice;
            return evt;
        }

        /// <summary>
        /// Appends each device the managers return for this flag combination, marked as Isolated
        /// and filled with panel, loop, address and types. The list is not cleared first, and other
        /// fields keep the defaults of a new Device.
        /// </summary>
        public void GetDisabledDevices(ref List<Device> list)
        {
            lock (_dicSystem)
                foreach (var system in new List<QUANOMEXSystemMan>(_dicSystem.Values))
                {
                    // Check each panel for events
                    foreach (QUANOMEXPanel pan in system.GetAllPanels())
                    {
                        // Device data collection
                        var DevList = new List<QUANOMEXPanel.DeviceData>();
                        pan.GetDevicesStatus(true, false, false, true, ref DevList);
                        foreach (QUANOMEXPanel.DeviceData x in DevList)
                        {
                            var sDevice = new Device();
                            sDevice.RefPanel = pan.PanelId;
                            sDevice.Id = x.Id;
                            sDevice.Address = x.Address;
                            sDevice.DevType = (DeviceType)x.DevType;
                            sDevice.DevTypeDetected = (DeviceType)x.DevTypeDetected;
                            sDevice.Loop = x.Loop;
                            sDevice.Status = DeviceStatus.Isolated;
                            list.Add(sDevice);
                        }
                    }
                }
        }
    }
}
