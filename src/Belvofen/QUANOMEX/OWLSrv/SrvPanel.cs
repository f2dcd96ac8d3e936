/*
 * Keeps one manager object per configured system, each bound to a TCP connection object that is
 * shared by every system with the same IP address and port, and fills those managers with the
 * panels and devices read from the data store. Start and Stop rebuild or tear down that whole set,
 * while LoadSystem, LoadPanel and their Unload counterparts update it one item at a time. Callers
 * send panel, zone and device commands through the manager that owns the panel, and read status
 * from the managers' cached panel data. Device scans and per-device live readings run on their own
 * threads, which are steered through flag dictionaries that both sides poll under locks.
 * Connection and element events raised by the managers become stored events through GenerateEvent,
 * and GetActiveEvents rebuilds the current event list from the cached state.
 */
using Belvofen.QUANOMEX.OWLSrv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace Belvofen.QUANOMEX.OWLSrv
{
    /// <summary>
    /// Locking rule: _dicSystem's lock guards the manager map and is taken again inside
    /// GetSystemForPanel, which works because C# lock is reentrant on the same thread.
    /// _dicScanning's lock guards the scan flags, and _dicRealTimeInfo's lock guards both real-time
    /// dictionaries.
    /// </summary>
    internal class SrvPanel : ISrvBase
    {
        /// <summary>
        /// Gives access to the data store queries, the settings, the call-manager status and the
        /// WCF callbacks that this class relies on.
        /// </summary>
        SrvCore _srvCore;
        /// <summary>
        /// Set to true only at the end of a successful Start and set to false by Stop; IsRunning
        /// returns it unchanged.
        /// </summary>
        bool _bRunning;

        /// <summary>
        /// Keyed by IPAddress and Port joined with a colon, so every system that names the same
        /// endpoint shares one connection object.
        /// </summary>
        Dictionary<string, QUANOMEXSystemConn> _dicSystemConn = new Dictionary<string, QUANOMEXSystemConn>();
        /// <summary>
        /// Keyed by system Id; each manager holds the panels of that system and raises the events
        /// handled below.
        /// </summary>
        Dictionary<long, QUANOMEXSystemMan> _dicSystem = new Dictionary<long, QUANOMEXSystemMan>();
        /// <summary>
        /// Per panel count of outstanding display-update enables; a panel has an entry only while
        /// its count is at least one.
        /// </summary>
        Dictionary<long, int> _dicPanelDisplayUpdateCount = new Dictionary<long, int>();
        /// <summary>
        /// Keyed by system Id: an entry exists only while a scan thread for that system is running.
        /// True lets it go on, false asks it to stop, and the thread removes the entry when it
        /// ends, which is what every waiter polls for.
        /// </summary>
        Dictionary<long, bool> _dicScanning = new Dictionary<long, bool>();
        /// <summary>
        /// Keyed by device Id; the worker thread removes its entry when it sees false, and the
        /// stopping caller waits for that removal.
        /// </summary>
        Dictionary<long, bool> _dicRealTimeInfo = new Dictionary<long, bool>();    // true - work on, false - request to stop
        /// <summary>
        /// Guarded by the lock on _dicRealTimeInfo. It holds the number of starts not yet matched
        /// by stops, so only the first start creates a thread and only the last stop ends it.
        /// </summary>
        Dictionary<long, int> _dicRealTimeCount = new Dictionary<long, int>();    // Counter for Start X Stop requests

        public SrvPanel(SrvCore core)
        {
            _srvCore = core;
        }

        #region ISrvBase

        /// <summary>
        /// Rebuilds everything from the data store: it tears down whatever is loaded, then loads
        /// every system the query returns, which in turn loads their panels and devices. Any
        /// exception is traced and reported as false.
        /// </summary>
        public bool Start()
        {
            try
            {
                // Calling Stop first lets Start also work as a restart, since LoadSystem would
                // otherwise find managers and connections that are already present.
                Stop();

                List<QUANOMEXSystem> list;
                // An empty filter is passed, so the result depends only on how QuerySystem treats
                // an empty string.
                _srvCore.QuerySystem("", out list);
                foreach (QUANOMEXSystem sys in list)
                {
                    LoadSystem(sys);
                }

                // Reached only when every system loaded without throwing; a failure part-way
                // leaves the systems already loaded in place and _bRunning false.
                _bRunning = true;
                return true;
            }
            catch(Exception e)
            {
                // Only the message is traced, not the stack trace.
                Trace.TraceError("SrvPanel.Start: Exception " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Tears down in a set order: scan threads first, because they call into managers that are
        /// disposed next, then managers, then the connections those managers were using. Always
        /// returns true.
        /// </summary>
        public bool Stop()
        {
            // Request & wait all the scanning threads to stop
            lock (_dicScanning)
            {
                // Goes over a copy of the keys so the writes do not touch the collection being
                // enumerated.
                foreach (long nKey in new List<long>(_dicScanning.Keys))
                {
                    _dicScanning[nKey] = false;
                }
            }

            // No timeout: Stop blocks until every scan thread has seen its false flag and removed
            // its own entry.
            while (true)
            {
                lock (_dicScanning)
                {
                    // Each scan thread checks its flag once per address, so the wait lasts at most
                    // about one device query per running scan.
                    if (_dicScanning.Count == 0) break;
                }
                Thread.Sleep(5);
            }

            {
                // Unload all the panels & throw the system managers away
                lock (_dicSystem)
                {
                    // A copy of the values is enumerated; handlers are unhooked before Dispose so
                    // a disposing manager can no longer call EventConnection or EventElement here.
                    foreach (QUANOMEXSystemMan man in new List<QUANOMEXSystemMan>(_dicSystem.Values))
                    {
                        man.OnEventConnection -= EventConnection;
                        man.OnEventElement -= EventElement;
                        man.Dispose();
                    }
                    _dicSystem.Clear();
                }

                // Delete all the connection objects
                foreach (QUANOMEXSystemConn conn in _dicSystemConn.Values.ToList())
                {
                    // Connections are stopped after every manager that used them has been
                    // disposed.
                    conn.Stop();
                }
                // After this, a later Start creates new connection objects from scratch.
                _dicSystemConn.Clear();

                _bRunning = false;
                return true;
            }
        }

        public bool IsRunning()
        {
            return _bRunning;
        }
        #endregion

        #region Start/Stop SrvSystem and SrvPanel

        /// <summary>
        /// Reloads one system: any earlier manager is removed, a connection is found or created, a
        /// new manager is built from the system's settings, and its non soft-disabled panels are
        /// loaded into it. With an empty IP address no manager is created, so later LoadPanel calls
        /// for that system fail.
        /// </summary>
        internal void LoadSystem(QUANOMEXSystem system)      // Creates a connection object plus a system object to managed it
        {
            // Makes LoadSystem safe to call for a system that is already loaded, and stops any
            // scan running on the old manager before it is disposed.
            UnloadSystem(system);

            if(system.IPAddress.Length == 0)
            {
                Trace.TraceInformation("SrvPanel.LoadSystem: {0} - No IP address.",system.SystemNumber);
                return;
            }

            // Try to get an existing connection object for this IP:port, otherwise create a new one
            QUANOMEXSystemConn conn = null;
            lock(_dicSystemConn)
            {
                // Two systems with the same IP address and port get the same key and therefore
                // share one connection.
                string s = system.IPAddress + ":" + system.Port.ToString();
                if (!_dicSystemConn.TryGetValue(s, out conn))
                {
                    conn = new QUANOMEXSystemConn();
                    // Values below 500 fall back to 3000: a CommTimeOut of 200 gives 3000, one of
                    // 800 stays 800.
                    conn.TimeOut = (system.CommTimeOut >= 500) ? system.CommTimeOut : 3000;
                    // The TCP connection is started as soon as it is created, before any manager
                    // uses it.
                    conn.StartTcpIp(system.IPAddress, system.Port);        // Start now

                    // Stored under the lock, so concurrent LoadSystem calls for one endpoint do
                    // not create two connections.
                    _dicSystemConn.Add(s, conn);
                    Trace.TraceInformation("SrvPanel.LoadSystem: {0} - New connection: {1}", system.SystemNumber, s);
                }
            }

            // The manager receives the shared connection, the system Id it reports as SystemId and
            // the number of loops per panel.
            QUANOMEXSystemMan man = new QUANOMEXSystemMan(conn, system.Id, system.LoopsPerPanel);
            // MessageTries counts the first attempt plus retries; a CommRetries of 0 or less is
            // treated as 2, so 0 gives 3 tries and 4 gives 5.
            man.MessageTries = 1 + ((system.CommRetries > 0) ? system.CommRetries : 2);
            man.SystemNumber = system.SystemNumber;
            // Both handlers are removed again in UnloadSystem and Stop before the manager is
            // disposed.
            man.OnEventConnection += EventConnection;
            man.OnEventElement += EventElement;
            // The polling intervals come from the shared settings, so every system uses the same
            // ones.
            man.PollingPanelStatus = _srvCore._settings.PoolingPanelStatus;
            man.PollingDeviceStatus = _srvCore._settings.PoolingDeviceStatus;

            lock (_dicSystem)
            {
                // UnloadSystem at the top removed any earlier entry for this Id, so Add does not
                // meet the key again unless two loads of one system overlap.
                _dicSystem.Add(system.Id, man);
            }
            Trace.TraceInformation("SrvPanel.LoadSystem: {0} - {1}", system.SystemNumber, system.Description);

            List<Panel> list;        // Load all panels
            // Panels whose stored status is SoftDisabled are skipped; the status is compared as
            // its integer value inside the filter text.
            _srvCore.QueryPanel("RefSystem=" + system.Id.ToString() + " AND Status!=" 
                + Convert.ToInt32(PanelStatus.SoftDisabled).ToString(), out list);
            foreach(Panel p in list)
            {
                // Each LoadPanel looks up the manager added above through panel.RefSystem.
                LoadPanel(p);
            }

        }

        /// <summary>
        /// Removes one system's manager: it stops a scan running on it, waits for that thread,
        /// unhooks and disposes the manager, then disposes every connection that no remaining
        /// manager uses. A system that is not loaded is ignored.
        /// </summary>
        internal void UnloadSystem(QUANOMEXSystem system)        // Destroys the system manager
        {
            QUANOMEXSystemMan man = null;
            // Returns at once when no manager exists, so connection cleanup is skipped in that
            // case.
            lock (_dicSystem)
                if (!_dicSystem.TryGetValue(system.Id, out man)) return;

            // Stop all the worker threads (if a System Column scan is going on inside)
            lock (_dicScanning)
            {
                bool b;
                // The flag is only changed if a scan is running; setting it when absent would add
                // an entry that no thread would ever remove, and the wait below would never end.
                if (_dicScanning.TryGetValue(man.SystemId, out b))
                {
                    _dicScanning[man.SystemId] = false;
                }
            }
            // Wait for the scan thread to end before its manager is disposed
            while (true)
            {
                // Waits without a timeout until the scan thread has removed its own entry.
                lock (_dicScanning)
                    if (!_dicScanning.ContainsKey(man.SystemId)) break;
                Thread.Sleep(5);
            }

            // Unload the System (and all its panels)
            man.OnEventConnection -= EventConnection;
            man.OnEventElement -= EventElement;
            // Disposal happens after the wait, so the scan thread never uses a disposed manager.
            man.Dispose();

            lock (_dicSystem)
            {
                // Removed after disposal; GetSystemForPanel can still return this manager until
                // this point.
                _dicSystem.Remove(system.Id);
            }
            Trace.TraceInformation("SrvPanel.UnloadSystem: {0} - {1}", system.SystemNumber, system.Description);

            // Check if some Connection object can be closed
            List<string> listRefIP;
            // Collects the connection endpoints that remaining managers still use, so only
            // connections left without users are closed.
            lock (_dicSystem)
                listRefIP = _dicSystem.Values.Select(s => s.ConnectionInfo).ToList();
            List<string> listClosing = new List<string>();
            lock (_dicSystemConn)
            {
                foreach(QUANOMEXSystemConn conn in _dicSystemConn.Values.ToList())
                {
                    // A connection is closed when no remaining manager reports the same
                    // ConnectionInfo; a shared connection stays open while any system uses it.
                    if(!listRefIP.Contains(conn.ConnectionInfo))
                    {
                        listClosing.Add(conn.ConnectionInfo);
                        Trace.TraceInformation("SrvPanel.UnloadSystem: {0} - Closing connection: {1}", 
                            system.SystemNumber, conn.ConnectionInfo);
                    }
                }
                // Closing is done in a second pass so the dictionary is not changed while its
                // values are enumerated.
                foreach(string s in listClosing)
                {
                    // The dictionary is indexed by ConnectionInfo, so this relies on
                    // ConnectionInfo matching the IPAddress-colon-Port key that LoadSystem used.
                    _dicSystemConn[s].Dispose();
                    _dicSystemConn.Remove(s);
                }
            }
        }

        /// <summary>
        /// Loads one panel into the manager of its system, replacing any copy already loaded. It
        /// builds a panel object from the stored panel and its non soft-disabled devices, then adds
        /// it under the _dicSystem lock. Returns false when the system record is missing or the
        /// system has no manager.
        /// </summary>
        internal bool LoadPanel(Panel panel)
        {
            // Removing first means a reload does not leave two copies of the panel in a manager.
            UnloadPanel(panel.Id);

            QUANOMEXSystem sys;
            _srvCore.QuerySystem(panel.RefSystem, out sys);
            // An Id of 0 is how the system query result is treated as not found.
            if(sys.Id == 0)
            {
                Trace.TraceError("SrvPanel.LoadPanel: Unable do load Panel {0} - No System data.", panel.PanelNumber);
                return false;
            }

            QUANOMEXPanel pan = new QUANOMEXPanel();
            pan.PanelId = panel.Id;
            if (!Enum.IsDefined(typeof(PanelType), panel.PanType))  // Because of expand and 522 which DB values in PanType are -1 and -2
            {
                // The unknown value is replaced in the panel object and saved back, so later loads
                // read a defined type.
                panel.PanType = PanelType.Gekko;
                long nId;
                // The new Id returned by the save is not used here.
                _srvCore.InsertUpdatePanel(panel, false, out nId, default(User));
            }
            // The cast relies on the manager's panel type having the same numeric values as the
            // stored PanelType.
            pan.Type = (QUANOMEXSystemMan.PanelType)panel.PanType;
            pan.PanelNumber = panel.PanelNumber;

            List<Device> list;
            // Only devices whose status is not SoftDisabled are added to the panel.
            _srvCore.QueryDevice("RefPanel=" + panel.Id.ToString() + " AND Status!="
                + Convert.ToInt32(DeviceStatus.SoftDisabled).ToString(), out list);
            foreach (Device dev in list)
            {
                // Every device starts as Normal; live status arrives later from the manager's
                // polling.
                pan.AddDevice((QUANOMEXSystemMan.DeviceType)dev.DevType, dev.Id, dev.RefZone, dev.Loop, dev.Address, QUANOMEXSystemMan.DeviceStatus.Normal);
            }

            lock(_dicSystem)
            {
                QUANOMEXSystemMan man;
                // Happens when the system is known to the store but has no manager, for example
                // after LoadSystem returned early for an empty IP address.
                if (!_dicSystem.TryGetValue(panel.RefSystem, out man))
                {
                    Trace.TraceError("SrvPanel.LoadPanel: Unable do load Panel {0} - No System availabe.", panel.PanelNumber);
                    return false;
                }
                man.AddPanel(pan);
            }

            Trace.TraceInformation("SrvPanel.LoadPanel: {0} - {1} - Loaded.", panel.PanelNumber, panel.Description);
            return true;
        }

        internal void UnloadPanel(Panel panel)
        {
            UnloadPanel(panel.Id);
        }

        /// <summary>
        /// Looks up the manager that holds the panel and removes it there; an Id that no manager
        /// holds is ignored without any trace.
        /// </summary>
        internal void UnloadPanel(long nId)
        {
            QUANOMEXSystemMan man;
            if (!GetSystemForPanel(nId, out man)) return;

            Trace.TraceInformation("SrvPanel.UnloadPanel: with Id {0}", nId);

            man.RemovePanel(nId);
        }

        /// <summary>
        /// Linear search over all managers that returns the first one holding the panel. It takes
        /// the _dicSystem lock itself, and callers that already hold it can still call it because
        /// the lock is reentrant.
        /// </summary>
        public bool GetSystemForPanel(long nPanelId, out QUANOMEXSystemMan system)
        {
            system = null;
            lock (_dicSystem)
            {
                foreach (KeyValuePair<long, QUANOMEXSystemMan> pair in _dicSystem)
                {
                    if(pair.Value.ContainsPanel(nPanelId))
                    {
                        system = pair.Value;
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion
        #region Commands

        internal bool DeviceCommand(Device dev, DeviceCmd cmd)
        {
            return false;
        }

        /// <summary>
        /// Finds the panel's manager and passes the enable flag with the device's panel, loop and
        /// address; false when no manager holds the panel.
        /// </summary>
        internal bool EnableDisableDevice(bool bEnable, Device dev)
        {
            lock (_dicSystem)
            {
                QUANOMEXSystemMan man;
                if (GetSystemForPanel(dev.RefPanel, out man))
                {
                    return man.EnableDetector(bEnable, dev.RefPanel, dev.Loop, dev.Address);
                }
            }
            return false;
        }

        /// <summary>
        /// Looks the manager up by the zone's system Id and passes the zone number; unlike most
        /// callers it reads _dicSystem without taking its lock.
        /// </summary>
        internal bool EnableDisableZone(bool bEnable, Zone zone)
        {
            QUANOMEXSystemMan man;
            if (!_dicSystem.TryGetValue(zone.RefSystem, out man)) return false;
            return man.EnableZone(bEnable, 0, zone.ZoneNumber);
        }

        /// <summary>
        /// A panel Id of 0 sends a system-wide command to every manager; any other Id sends a
        /// single-panel command to the manager of sc.RefSystem. Commands that match no branch, and
        /// unknown systems, leave bOk true.
        /// </summary>
        internal bool PanelCommand(Panel sc, PanelCmd cmd)
        {
            bool bOk = true;
            lock (_dicSystem)
            {
                // In this branch bOk keeps only the last manager's result, since each call
                // overwrites it.
                if(sc.Id == 0)      // All panels
                {
                    foreach (QUANOMEXSystemMan man in new List<QUANOMEXSystemMan>(_dicSystem.Values))
                    {
                        if(cmd == PanelCmd.AllPanelsReset)
                            bOk = man.AllPanelsReset();
                        else if (cmd == PanelCmd.AllPanelsSilence)
                            bOk = man.AllPanelsSilence();
                        else if (cmd == PanelCmd.AllPanelsEvacuate)
                            bOk = man.AllPanelsEvacuate();
                        else if (cmd == PanelCmd.AllPanelsSetAlert)
                            bOk = man.AllPanelsAlert(true);
                        else if (cmd == PanelCmd.AllPanelsClearAlert)
                            bOk = man.AllPanelsAlert(false);
                    }
                }
                else
                {
                    QUANOMEXSystemMan man;
                    if (_dicSystem.TryGetValue(sc.RefSystem, out man))
                    {
                        // Key commands are passed as codes: Up 1, Down 2, Left 3, Right 4,
                        // BackSpace 5, Enter 6, Escape 7. Every single-panel command passes 0 as
                        // the manager's first argument.
                        if (cmd == PanelCmd.SilenceBuzzer)
                            bOk = man.SilenceBuzzer(0);
                        else if (cmd == PanelCmd.ResetPanel)
                            bOk = man.ResetPanel(0);
                        else if (cmd == PanelCmd.EvacuateEN54Toggle)
                            bOk = man.EvacuateToggle(0);
                        else if (cmd == PanelCmd.SilenceAlarmsEN54)
                            bOk = man.SilenceAlarms(0);
                        else if (cmd == PanelCmd.SetAlert)
                            bOk = man.PanelAlert(true, 0);
                        else if (cmd == PanelCmd.ClearAlert)
                            bOk = man.PanelAlert(false, 0);
                        else if (cmd == PanelCmd.CycleFireSignals)
                            bOk = man.CycleFireSignals(0);
                        else if (cmd == PanelCmd.CycleFaultSignals)
                            bOk = man.CycleFaultSignals(0);
                        else if (cmd == PanelCmd.CycleTestSignals)
                            bOk = man.CycleTestSignals(0);
                        else if (cmd == PanelCmd.CycleDisbaledSignals)
                            bOk = man.CycleDisabledSignals(0);
                        else if (cmd == PanelCmd.AuxRelayToggle)
                            bOk = man.AuxRelayToggle(0);
                        else if (cmd == PanelCmd.SoundersToggle)
                            bOk = man.SoundersToggle(0);
                        else if (cmd == PanelCmd.SelectedDetectorsToggle)
                            bOk = man.SelectedDetectorsToggle(0);
                        else if (cmd == PanelCmd.DelayActiveToggle)
                            bOk = man.DelaysActiveToggle(0);
                        else if (cmd == PanelCmd.KeyUp)
                            bOk = man.SendkeyDepression(0, 1);
                        else if (cmd == PanelCmd.KeyDown)
                            bOk = man.SendkeyDepression(0, 2);
                        else if (cmd == PanelCmd.KeyLeft)
                            bOk = man.SendkeyDepression(0, 3);
                        else if (cmd == PanelCmd.KeyRight)
                            bOk = man.SendkeyDepression(0, 4);
                        else if (cmd == PanelCmd.KeyBackSpace)
                            bOk = man.SendkeyDepression(0, 5);
                        else if (cmd == PanelCmd.KeyEnter)
                            bOk = man.SendkeyDepression(0, 6);
                        else if (cmd == PanelCmd.KeyEscape)
                            bOk = man.SendkeyDepression(0, 7);
                    }
                }
            }

            // True also when no branch matched.
            return bOk;
        }
        #endregion
        #region Panel scanning (Device Add/Remove) thread

        /// <summary>
        /// Runs on its own thread and goes through one loop or, for nLoop -1, every loop of the
        /// panel type, reading each address from 1 to the type's last address. Each result is sent
        /// to the WCF callback, followed by a closing call, and the flag entry is removed at the
        /// end so waiters can go on.
        /// </summary>
        private void PanelScanWorkThread(QUANOMEXSystemMan conn, Panel panel, int nLoop)
        {
            bool bSolo;
            int nAddress;
            bool bAbort = false;

            // Define thee loop(s) to be scanned
            int nLoopFirst = nLoop;
            int nLoopLast = nLoop;
            // With nLoop -1 the loop range comes from the panel type; otherwise only the given
            // loop is scanned, since first and last are the same.
            if (nLoop == -1)
            {
                nLoopFirst = QUANOMEXSystemMan.GetLoopFirstNumber((QUANOMEXSystemMan.PanelType)panel.PanType);
                nLoopLast = QUANOMEXSystemMan.GetLoopLastNumber((QUANOMEXSystemMan.PanelType)panel.PanType);
            }

            // The address limit depends only on the panel type and is the same for every loop.
            int nMax = QUANOMEXSystemMan.GetDeviceLastAddress((QUANOMEXSystemMan.PanelType)panel.PanType);

            // The !bAbort test ends the outer loop after the inner break, so an abort stops the
            // whole scan.
            for (nLoop = nLoopFirst; nLoop <= nLoopLast && !bAbort; nLoop++)
            {
                for (nAddress = 1; nAddress <= nMax; nAddress++)
                {
                    // Abort thread if requested to stop
                    lock (_dicScanning)
                    {
                        bool bStop;
                        // The entry is keyed by system Id, so a stop aimed at any panel of the
                        // same system ends this scan.
                        if (_dicScanning.TryGetValue(conn.SystemId, out bStop))
                        {
                            if (!bStop)
                            {
                                // The thread removes its own entry at once; the Remove at the end
                                // then finds nothing, which Remove allows.
                                _dicScanning.Remove(conn.SystemId);
                                bAbort = true;
                                break;
                            }
                        }
                    }

                    // Fresh values are used for every address so a failed query does not carry the
                    // previous device's data.
                    bSolo = false;
                    int nExtra = 0;
                    // Device Id stays unset; only loop, address and panel are known for a scanned
                    // position.
                    DeviceExt devx = new DeviceExt();
                    devx.Device = new Device();
                    devx.Device.Loop = nLoop;
                    devx.Device.Address = nAddress;
                    devx.Device.RefPanel = panel.Id;

                    QUANOMEXSystemMan.DeviceType type = QUANOMEXSystemMan.DeviceType.NotFitted;
                    // When the query fails the type stays at the value Device was created with;
                    // the cast assumes both DeviceType enums share numeric values.
                    if (conn.GetDeviceInfo(panel.Id, nLoop, nAddress, ref devx.AnalogValue, ref bSolo, ref type, ref nExtra))
                    {
                        devx.Device.DevType = (DeviceType)type;
                    }

                    // An isolated device is reported as Isolated without a status query; a
                    // not-fitted position keeps its default status.
                    if (bSolo)
                    {
                        devx.Device.Status = DeviceStatus.Isolated;
                    }
                    else if (devx.Device.DevType != DeviceType.NotFitted)
                    {
                        // Status starts as Unknown and is copied only if the query succeeds.
                        QUANOMEXSystemMan.DeviceStatus sts = QUANOMEXSystemMan.DeviceStatus.Unknown;
                        if (conn.GetDeviceStatus(panel.Id, nLoop, nAddress, ref sts))
                        {
                            devx.Device.Status = (DeviceStatus)sts;
                        }
                    }

                    // Every address is reported, fitted or not, with false marking an ordinary
                    // result.
                    _srvCore._srvWCF.CallBackDeviceInfo(devx, false);
                }
            }

            // Send the closing signal
            _srvCore._srvWCF.CallBackDeviceInfo(new DeviceExt(), true);
            // An aborted scan also reaches this point, so the client still receives the closing
            // signal after a stop.
            Trace.TraceInformation("SrvPanel.PanelScanWorkThread: {0} '{1}' - finished.", panel.PanelNumber, panel.Description);

            lock (_dicScanning)
            {
                // This removal is what Stop, UnloadSystem and PanelScanStop are waiting for.
                _dicScanning.Remove(conn.SystemId);
            }

        }

        /// <summary>
        /// Allows one scan per system at a time, so starting a scan on a second panel of the same
        /// system while one runs returns false. The flag is added before the thread starts, so a
        /// stop request made straight away is already seen by it.
        /// </summary>
        internal bool PanelScanStart(Panel panel, int nLoop) // Starts panel scaning in a parallel thread
        {
            QUANOMEXSystemMan conn;
            if (!GetSystemForPanel(panel.Id, out conn)) return false;

            lock (_dicScanning)
            {
                bool b;
                // Check if a thread is already working
                if (_dicScanning.TryGetValue(conn.SystemId, out b)) return false;

                // New thread to work
                _dicScanning.Add(conn.SystemId, true);
            }

            // The lambda captures conn, panel and nLoop, and the thread uses those values.
            Trace.TraceInformation("SrvPanel.PanelScanStart: {0} '{1}' - Started.", panel.PanelNumber, panel.Description);

            // A plain foreground thread is created; Stop and UnloadSystem rely on the flag
            // handshake to end it.
            Thread thr = new Thread(() => this.PanelScanWorkThread(conn, panel, nLoop));
            thr.Start();
            return true;
        }

        /// <summary>
        /// Asks the system's scan thread to stop and waits up to about 10 seconds (1000 polls of 10
        /// ms) for it to remove its entry. Returns true in every case, also when nothing was
        /// scanning or the wait timed out.
        /// </summary>
        internal bool PanelScanStop(Panel panel)
        {
            QUANOMEXSystemMan man;
            // A panel with no manager has nothing to stop, which is reported as success.
            if (!GetSystemForPanel(panel.Id, out man)) return true;

            lock (_dicScanning)
            {
                bool b;
                // No entry means no scan is running for this system.
                if (!_dicScanning.TryGetValue(man.SystemId, out b)) return true;
                Trace.TraceInformation("SrvPanel.PanelScanStop: {0} '{1}' - Requested to stop.", panel.PanelNumber, panel.Description);

                // The thread sees this before its next address and then removes the entry.
                _dicScanning[man.SystemId] = false;
            }

            // Wait every thread to stop
            for (int i = 0; i < 1000; i++)
            {
                lock (_dicScanning)
                {
                    bool b;
                    if (!_dicScanning.TryGetValue(man.SystemId, out b)) break;
                }
                // After the last poll the method returns even if the thread is still working on
                // its current device.
                Thread.Sleep(10);
            }

            // Callers cannot tell a timed-out wait from a finished one.
            return true;
        }
        #endregion

        #region Device Real Time Info thread

        /// <summary>
        /// Worker started by DeviceRealTimeInfo that reads one device's info again and again and
        /// sends each successful read to the WCF callback. Between reads it sleeps in 100 ms steps
        /// and checks its flag after each step, so a stop is noticed within about 100 ms whatever
        /// the reading interval is.
        /// </summary>
        private void DeviceRealTimeInfoWorkThread(QUANOMEXSystemMan conn, Device dev)
        {
            // Starts true so the first wait loop runs; TryGetValue then overwrites it with the
            // current flag.
            bool bStop = true;

            bool bSolo;
            int nExtra = 0;
            DeviceExt devx = new DeviceExt();
            // The same DeviceExt and Device are reused for every read and sent each time.
            devx.Device = dev;

            while (true)
            {
                // Check if a stop command has been given (manage it 10 times faster than device scanning rate)
                for (int i = 0; i < Math.Max(1, _srvCore._settings.PoolingDeviceAV / 100) && bStop; i++ )
                {
                    // With PoolingDeviceAV at 1000 the loop runs 10 times, about one second
                    // between reads; values under 200 give a single 100 ms step because of
                    // Math.Max.
                    Thread.Sleep(100);
                    lock (_dicRealTimeInfo)
                    {
                        // When the entry is missing, TryGetValue sets bStop to false, so the
                        // thread also ends if its entry has disappeared.
                        if (_dicRealTimeInfo.TryGetValue(dev.Id, out bStop))
                        {
                            // Removing the entry is what the stopping caller in DeviceRealTimeInfo
                            // waits for. A start that came before this has set the flag back.
                            if (!bStop)
                            {
                                _dicRealTimeInfo.Remove(dev.Id);
                                break;
                            }
                        }
                    }
                }
                // Leaves the outer loop after the entry was removed, or found missing, above.
                if (!bStop) break;

                // Do the scanning
                bSolo = false;
                nExtra = 0;
                QUANOMEXSystemMan.DeviceType type = QUANOMEXSystemMan.DeviceType.NotFitted;
                // Reads by the device's stored panel, loop and address; status is not queried
                // here.
                if (conn.GetDeviceInfo(dev.RefPanel, dev.Loop, dev.Address, ref devx.AnalogValue, ref bSolo, ref type, ref nExtra))
                {
                    // Only successful reads are sent; failures are skipped silently until the next
                    // step.
                    _srvCore._srvWCF.CallBackDeviceInfo(devx, false);
                }
            }
            // Traced once the worker has ended, after its entry is gone.
            Trace.TraceInformation("SrvPanel.DeviceRealTimeInfo: {0} - Loop {1} - Address {2} - Stopped.", dev.Id, dev.Loop, dev.Address);
        }

        // Being the 1st time to start or the last to stop, the thread will be started or stoped
        // Otherwise only an internal request flag will be set
        internal bool DeviceRealTimeInfo(Device dev, bool bStart)
        {
            // The manager is found first, so devices of unloaded panels are refused before any
            // count changes.
            QUANOMEXSystemMan man;
            if (!GetSystemForPanel(dev.RefPanel, out man)) return false;

            // The counts and flags are changed together under one lock, so a start and a stop for
            // the same device cannot interleave.
            lock (_dicRealTimeInfo)
            {
                if(bStart)
                {
                    int nCount;
                    // Later starts only raise the count: the second start of a device makes it 2
                    // and starts no thread.
                    if(_dicRealTimeCount.TryGetValue(dev.Id, out nCount) && nCount > 0)
                    {
                        _dicRealTimeCount[dev.Id] = ++nCount;
                        return true;
                    }
                    else
                    {
                        // A first start records a count of 1.
                        _dicRealTimeCount.Add(dev.Id, 1);
                        // A worker told to stop that has not ended yet takes the request back.
                        if (_dicRealTimeInfo.ContainsKey(dev.Id))
                        {
                            _dicRealTimeInfo[dev.Id] = true;
                            return true;
                        }
                        // New entry with no worker yet; the thread is started below, outside the
                        // lock.
                        _dicRealTimeInfo.Add(dev.Id, true);
                    }
                }
                else
                {
                    int nCount;
                    // A stop without a matching start does nothing and reports success.
                    if (!_dicRealTimeCount.TryGetValue(dev.Id, out nCount)) return true;
                    // Count 3 becomes 2 and the worker keeps running; only the step from 1 to 0
                    // goes on.
                    if (--nCount > 0)
                    {
                        _dicRealTimeCount[dev.Id] = nCount;
                        return true;
                    }

                    Trace.TraceInformation("SrvPanel.DeviceRealTimeInfo: {0} - Loop {1} - Address {2} - Requested to stop.",
                        dev.Id, dev.Loop, dev.Address);
                    // The worker sees false on its next 100 ms check and removes the entry.
                    _dicRealTimeInfo[dev.Id] = false;
                    // The count goes first, so a start made before the worker ends takes the
                    // branch that sets the flag back to true.
                    _dicRealTimeCount.Remove(dev.Id);
                }
            }

            // Start/stop the thread (time critical region out)
            if (bStart)
            {
                Trace.TraceInformation("SrvPanel.DeviceRealTimeInfo: {0} - Loop {1} - Address {2} - Started.", 
                    dev.Id, dev.Loop, dev.Address);
                // The lambda captures the manager found above, so the thread keeps using it even
                // if the system is later reloaded.
                Thread thr = new Thread(() => this.DeviceRealTimeInfoWorkThread(man, dev));
                thr.Start();
            }
            else
            {
                // Wait for the thread to stop
                for(int i=0; i<1000; i++)
                {
                    // Waits up to about 10 seconds for the worker to remove its entry, then
                    // returns true either way.
                    lock (_dicRealTimeInfo)
                    {
                        bool b;
                        if (!_dicRealTimeInfo.TryGetValue(dev.Id, out b)) break;
                    }
                    Thread.Sleep(10);
                }
            }

            // Returns true for every path past the manager lookup.
            return true;
        }
        #endregion

        #region Panel Status and Conf.

        /// <summary>
        /// Reference-counts display-update requests per panel: repeated enables only raise the
        /// count, and disables only lower it until it reaches zero. Example: enable, enable,
        /// disable, disable gives counts 1, 2, 1 and then removal, and the manager's flag is
        /// written only on the first and the last of those calls.
        /// </summary>
        internal void PanelLedDisplayStatusEnabled(long nPanelId, bool bEnable)        // true: Enable update, false: Disable it
        {
            lock (_dicSystem)
            {
                QUANOMEXSystemMan man;
                if (GetSystemForPanel(nPanelId, out man))
                {
                    int n;
                    // A panel with no entry reads as 0.
                    _dicPanelDisplayUpdateCount.TryGetValue(nPanelId, out n);

                    if (bEnable)
                    {
                        // An enable with count 0 falls through to switch updates on and store 1.
                        if(n>0)
                        {
                            _dicPanelDisplayUpdateCount[nPanelId] = ++n;
                            return;
                        }
                    }
                    else
                    {
                        // A disable with no entry gives -1 and falls through as well; the Remove
                        // below then has nothing to remove.
                        if(--n>0)
                        {
                            _dicPanelDisplayUpdateCount[nPanelId] = n;
                            return;
                        }
                    }
                    // Only the first enable and the last disable of the system's panels reach
                    // the panel manager.
                    if (bEnable || !man.GetAllPanels().Any(p => p.PanelId != nPanelId && _dicPanelDisplayUpdateCount.ContainsKey(p.PanelId)))
                        man.PanelDisplayUpdate = bEnable;

                    // The count is stored as 1 after the first enable; after the last disable the
                    // entry is removed, so the other panels' check sees no entry for this one.
                    if(bEnable)
                        _dicPanelDisplayUpdateCount[nPanelId] = 1;
                    else
                        _dicPanelDisplayUpdateCount.Remove(nPanelId);
                }
            }
        }

        /// <summary>
        /// Fills a display snapshot for one panel. The arrays are created up front so callers
        /// always get them, even when the service is not ready, the panel is unknown or it is
        /// disconnected; in those cases the status fields keep their defaults apart from
        /// NoConnection.
        /// </summary>
        internal bool GetPanelLedDisplayStatus(long nPanelId, out PanelLedDisplayStatus status)
        {
            status = new PanelLedDisplayStatus();
            // Fixed at 32 entries; Array.Copy below throws if the panel's own array is shorter
            // than 32.
            status.LedZoneFire = new int[32];
            status.LCDText = new char[4][];
            // Before the call manager is ready the empty snapshot is returned at once.
            if (_srvCore._calm.Status < CallsManager.ServStatus.ready)
            {
                return true;        // Allow the info mgmt. to be run as soon as possible
            }

            lock (_dicSystem)
            {
                QUANOMEXSystemMan man;
                if (GetSystemForPanel(nPanelId, out man))
                {
                    QUANOMEXPanel panel = new QUANOMEXPanel();
                    if (man.GetPanel(nPanelId, ref panel))
                    {
                        // When disconnected, only Status is set and the cached LEDs and text are
                        // not copied.
                        if (!man.IsConnected)
                        {
                            status.Status = PanelStatus.NoConnection;
                            return true;
                        }

                        // Precedence is Fire or sounding alarms, then PreAlarm, then Fault, then
                        // Normal: a panel with both PreAlarm and Fault set reports PreAlarm.
                        if (panel.Fire.Status || panel.SoundAlarmsOn.Status)
                            status.Status = PanelStatus.Fire;
                        else if (panel.PreAlarm.Status)
                            status.Status = PanelStatus.PreAlarm;
                        else if (panel.Fault.Status)
                            status.Status = PanelStatus.Fault;
                        else
                            status.Status = PanelStatus.Normal;

                        status.SoundAlarmsOn = panel.SoundAlarmsOn.Status;
                        status.Disabled = panel.Disabled.Status;
                        status.Test = panel.Test.Status;

                        status.Fire = panel.Fire.Status;
                        status.PreAlarm = panel.PreAlarm.Status;
                        status.Fault = panel.Fault.Status;

                        status.LedFireBrigadeAck = panel.LedFireBrigadeAck;
                        status.LedAlarmSilence = panel.LedAlarmSilence;
                        status.LedAlarmFault = panel.LedAlarmFault;
                        status.LedDisableAuxiliary = panel.LedDisableAuxiliary;
                        status.LedDisableSounders = panel.LedDisableSounders;
                        status.LedDisableSelectedDetectors = panel.LedDisableSelectedDetectors;
                        status.LedDelaysActive = panel.LedDelaysActive;
                        status.LedFireQueue = panel.LedFireQueue;
                        status.LedFaultQueue = panel.LedFaultQueue;
                        status.LedSystemOn = panel.LedSystemOn;
                        status.LedTestQueue = panel.LedTestQueue;
                        status.LedDisabledQueue = panel.LedDisabledQueue;
                        status.LedSupplyFault = panel.LedSupplyFault;
                        status.LedSpare = panel.LedSpare;

                        // Only the first 32 zone LED values are copied.
                        Array.Copy(panel.LedZoneFire, status.LedZoneFire, 32);
                        // Each row's char array reference is stored in the snapshot; the rows
                        // themselves are not copied.
                        status.LCDText[0] = panel.LCDText[0];
                        status.LCDText[1] = panel.LCDText[1];
                        status.LCDText[2] = panel.LCDText[2];
                        status.LCDText[3] = panel.LCDText[3];
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reduces a panel to one status with the same precedence as GetPanelLedDisplayStatus.
        /// Every path returns true, and NoConnection covers not ready, unknown panel and lost
        /// connection alike.
        /// </summary>
        internal bool GetPanelStatus(Panel sc, ref PanelStatus status)
        {
            // The status is set before returning here as well, so the ref argument is never left
            // unchanged.
            if (_srvCore._calm.Status < CallsManager.ServStatus.ready)
            {
                status = PanelStatus.NoConnection;
                return true;        // Allow the info mgmt. to be run as soon as possible
            }

            // Default for an unknown panel or one the manager cannot return.
            status = PanelStatus.NoConnection;
            lock (_dicSystem)
            {
                QUANOMEXSystemMan man;
                if (GetSystemForPanel(sc.Id, out man))
                {
                    // Checked before reading the panel, so a disconnected panel never reports
                    // cached alarms.
                    if (!man.IsConnected)
                    {
                        return true;
                    }

                    QUANOMEXPanel panel = new QUANOMEXPanel();
                    // GetPanel fills the panel object passed by ref; on failure the NoConnection
                    // default stays.
                    if (man.GetPanel(sc.Id, ref panel))
                    {
                        if (panel.Fire.Status || panel.SoundAlarmsOn.Status)
                            status = PanelStatus.Fire;
                        else if (panel.PreAlarm.Status)
                            status = PanelStatus.PreAlarm;
                        else if (panel.Fault.Status)
                            status = PanelStatus.Fault;
                        else
                            status = PanelStatus.Normal;
                    }
                }
            }

            return true;
        }
        #endregion

        #region Zone

        /// <summary>
        /// Zone status is read from the zone LEDs of the first panel of the zone's system, with
        /// ZoneNumber counted from 1. Returns false only for an unknown system; when not ready or
        /// not connected it returns true with Unknown.
        /// </summary>
        internal bool GetZoneStatus(Zone zd, ref DeviceStatus status)
        {
            status = DeviceStatus.Unknown;
            if (_srvCore._calm.Status < CallsManager.ServStatus.ready)
            {
                return true;        // Allow the info mgmt. to be run as soon as possible
            }

            QUANOMEXSystemMan man;
            // Unlike most readers here, this lookup does not take the _dicSystem lock.
            if (!_dicSystem.TryGetValue(zd.RefSystem, out man)) return false;
            if (!man.IsConnected) return true;

            status = DeviceStatus.Normal;
            // With no panels loaded the zone reports Normal.
            if (man.GetAllPanels().Count > 0)
            {
                QUANOMEXPanel panel = man.GetAllPanels()[0];
                // A zone number beyond the LED array reports Normal; with 32 entries, zone 33
                // does.
                if (zd.ZoneNumber <= panel.LedZoneFire.GetLength(0))
                {
                    // Zone 5 reads LedZoneFire[4]; any positive value counts as Fire.
                    if (panel.LedZoneFire[zd.ZoneNumber - 1] > 0)
                        status = DeviceStatus.Fire;
                }
            }
            return true;
        }
        #endregion
        #region Device

        /// <summary>
        /// Refreshes one device from the cached panel data, looked up by device Id, and overwrites
        /// loop, address, type, status and analog value. If the panel or device is not found the
        /// status stays Unknown; the result is always true.
        /// </summary>
        internal bool GetDeviceStatus(ref DeviceExt sdx)
        {
            // Reset first so a device that cannot be found reports Unknown rather than a stale
            // value.
            sdx.Device.Status = DeviceStatus.Unknown;
            if (_srvCore._calm.Status < CallsManager.ServStatus.ready)
            {
                return true;        // Allow the info mgmt. to be run as soon as possible
            }

            lock (_dicSystem)
            {
                QUANOMEXSystemMan man;
                if (GetSystemForPanel(sdx.Device.RefPanel, out man))
                {
                    QUANOMEXPanel panel = new QUANOMEXPanel();
                    if (man.GetPanel(sdx.Device.RefPanel, ref panel))
                    {
                        QUANOMEXPanel.DeviceData data;
                        if (panel.GetDeviceStatus(sdx.Device.Id, out data))
                        {
                            sdx.Device.Address = data.Address;
                            sdx.Device.Loop = data.Loop;
                            sdx.Device.DevType = (DeviceType)data.DevType;
                            // The cached status is replaced by NoConnection while the manager is
                            // disconnected; the analog value is still copied.
                            sdx.Device.Status = man.IsConnected ? (DeviceStatus)data.DevStatus : DeviceStatus.NoConnection;
                            sdx.AnalogValue = data.LastAV;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Appends device snapshots to the caller's list without clearing it. Panel Id 0 takes
        /// every panel of every loaded system; any other Id takes only that panel. Zone Id 0 keeps
        /// every device, and any other value keeps only devices of that zone.
        /// </summary>
        internal bool GetDevicesStatus(long nPanelId, long nZoneId, ref List<DeviceExt> list)
        {
            if (_srvCore._calm.Status < CallsManager.ServStatus.ready)
            {
                return true;        // Allow the info mgmt. to be run as soon as possible
            }

            // Over all the panels
            if(nPanelId == 0)
            {
                // The list of managers is copied, though the lock is held for the whole walk.
                lock (_dicSystem)     // All the systems
                {                                       
                    foreach (QUANOMEXSystemMan man in new List<QUANOMEXSystemMan>(_dicSystem.Values))
                    {
                        foreach (QUANOMEXPanel panel in man.GetAllPanels())
                        {
                            List<QUANOMEXPanel.DeviceData> lst = new List<QUANOMEXPanel.DeviceData>();
                            // All four flags false; the same flag values are used in both branches
                            // here.
                            panel.GetDevicesStatus(false, false, false, false, ref lst);

                            foreach(QUANOMEXPanel.DeviceData data in lst)
                            {
                                // Example: nZoneId 7 keeps only devices whose ZoneId is 7.
                                if(nZoneId == 0 || nZoneId == data.ZoneId)
                                {
                                    DeviceExt dev = new DeviceExt();
                                    dev.Device = new Device();
                                    dev.Device.Id = data.Id;
                                    dev.Device.Address = data.Address;
                                    dev.Device.DevType = (DeviceType)data.DevType;
                                    dev.Device.Loop = data.Loop;
                                    dev.Device.RefPanel = panel.PanelId;
                                    dev.Device.RefZone = data.ZoneId;
                                    dev.Device.Status = man.IsConnected ? (DeviceStatus)data.DevStatus : DeviceStatus.NoConnection;
                                    dev.AnalogValue = data.LastAV;
                                    list.Add(dev);
                                }
                            }
                        }
                    }
                }
            }
            else        // All the panels in a certain system
            {
                // Only the panel given by nPanelId is read in this branch.
                lock (_dicSystem)
                {
                    QUANOMEXSystemMan man;
                    // An unknown panel adds nothing and still returns true.
                    if (GetSystemForPanel(nPanelId, out man))
                    {
                        QUANOMEXPanel panel = new QUANOMEXPanel();
                        if (man.GetPanel(nPanelId, ref panel))
                        {
                            List<QUANOMEXPanel.DeviceData> lst = new List<QUANOMEXPanel.DeviceData>();
                            panel.GetDevicesStatus(false, false, false, false, ref lst);

                            foreach (QUANOMEXPanel.DeviceData data in lst)
                            {
                                if (nZoneId == 0 || nZoneId == data.ZoneId)
                                {
                                    DeviceExt dev = new DeviceExt();
                                    dev.Device = new Device();
                                    dev.Device.Id = data.Id;
                                    dev.Device.Address = data.Address;
                                    dev.Device.DevType = (DeviceType)data.DevType;
                                    dev.Device.Loop = data.Loop;
                                    // RefPanel comes from the argument here, while the all-panels
                                    // branch takes it from each panel.
                                    dev.Device.RefPanel = nPanelId;
                                    dev.Device.RefZone = data.ZoneId;
                                    dev.Device.Status = man.IsConnected ? (DeviceStatus)data.DevStatus : DeviceStatus.NoConnection;
                                    dev.AnalogValue = data.LastAV;
                                    list.Add(dev);
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Applies a software enable or disable to the loaded panels: a SoftDisabled status unloads
        /// the panel, any other status loads it.
        /// </summary>
        internal void SoftEnablePanel(Panel obj)        // Soft enable or disable a panel.
        {
            Trace.TraceWarning("Panel " + obj.Description + (obj.Status == PanelStatus.SoftDisabled ?
                " disabled from software." : " enabled in software."));

            // LoadPanel unloads first, so enabling a panel that is already loaded reloads it.
            if (obj.Status == PanelStatus.SoftDisabled)
                UnloadPanel(obj.Id);
            else
                LoadPanel(obj);
        }
        #endregion
        #region Events

        /// <summary>
        /// Handles element events from every manager, on the thread that raises them. Panel events
        /// either save a reported panel type or become status or message events; device events are
        /// dropped for unknown or soft-disabled devices and otherwise may save a type and create a
        /// status event; zone events are matched to a stored zone by system and number.
        /// </summary>
        private void EventElement(QUANOMEXSystemMan.EventBase ev)
        {
            if (ev.EventSourceType == QUANOMEXSystemMan.EventSourceType.Panel)
            {
                QUANOMEXSystemMan.EventPanel evt = (QUANOMEXSystemMan.EventPanel)ev;
                // A type report saves the reported type to the stored panel and skips the status
                // and message branches for this event.
                if (evt.PanTypeValid)
                {
                    GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_Changed", "SrvPanel_PanelTypeUpdate", EventType.Warning);

                    Panel pan;
                    // The panel is read back from the store so only PanType changes in the saved
                    // record.
                    if (_srvCore.QueryPanel(evt.PanelId, out pan))
                    {
                        pan.PanType = (PanelType)evt.PanType;
                        long nId;
                        _srvCore.InsertUpdatePanel(pan, false, out nId, default(User));
                    }
                }
                else if (evt.MessageId == 0)
                {
                    // Statuses not listed here create no event.
                    if (evt.Status == QUANOMEXSystemMan.PanelStatus.Fault)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_Fault", "SrvPanel_PanelFault", EventType.Warning);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.PanelStatus.Fire)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_Fire", "SrvPanel_PanelFire", EventType.Alarm);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.PanelStatus.Normal)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_Normal", "SrvPanel_PanelNormal", EventType.Event);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.PanelStatus.PreAlarm)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_PreAlarm", "SrvPanel_PanelPreAlarm", EventType.Warning);
                    }
                }
                else if (evt.MessageId > 0)
                {
                    // Message Ids 2 to 4 and 8 to 36 each map to their own detail string; 1, 5 to
                    // 7 and values above 36 create nothing.
                    if (evt.MessageId == 2)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_2", EventType.Warning);
                    }
                    else if (evt.MessageId == 3)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_3", EventType.Warning);
                    }
                    else if (evt.MessageId == 4)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_4", EventType.Warning);
                    }
                    else if (evt.MessageId == 8)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_8", EventType.Warning);
                    }
                    else if (evt.MessageId == 9)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_9", EventType.Warning);
                    }
                    else if (evt.MessageId == 10)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_10", EventType.Warning);
                    }
                    else if (evt.MessageId == 11)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_11", EventType.Warning);
                    }
                    else if (evt.MessageId == 12)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_12", EventType.Warning);
                    }
                    else if (evt.MessageId == 13)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_13", EventType.Warning);
                    }
                    else if (evt.MessageId == 14)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_14", EventType.Warning);
                    }
                    else if (evt.MessageId == 15)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_15", EventType.Warning);
                    }
                    else if (evt.MessageId == 16)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_16", EventType.Warning);
                    }
                    else if (evt.MessageId == 17)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_17", EventType.Warning);
                    }
                    else if (evt.MessageId == 18)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_18", EventType.Warning);
                    }
                    else if (evt.MessageId == 19)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_19", EventType.Warning);
                    }
                    else if (evt.MessageId == 20)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_20", EventType.Warning);
                    }
                    else if (evt.MessageId == 21)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_21", EventType.Warning);
                    }
                    else if (evt.MessageId == 22)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_22", EventType.Warning);
                    }
                    else if (evt.MessageId == 23)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_23", EventType.Warning);
                    }
                    else if (evt.MessageId == 24)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_24", EventType.Warning);
                    }
                    else if (evt.MessageId == 25)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_25", EventType.Warning);
                    }
                    else if (evt.MessageId == 26)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_26", EventType.Warning);
                    }
                    else if (evt.MessageId == 27)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_27", EventType.Warning);
                    }
                    else if (evt.MessageId == 28)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_28", EventType.Warning);
                    }
                    else if (evt.MessageId == 29)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_29", EventType.Warning);
                    }
                    else if (evt.MessageId == 30)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_30", EventType.Warning);
                    }
                    else if (evt.MessageId == 31)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_31", EventType.Warning);
                    }
                    else if (evt.MessageId == 32)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_32", EventType.Warning);
                    }
                    else if (evt.MessageId == 33)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_33", EventType.Warning);
                    }
                    else if (evt.MessageId == 34)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_34", EventType.Warning);
                    }
                    else if (evt.MessageId == 35)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_35", EventType.Warning);
                    }
                    else if (evt.MessageId == 36)
                    {
                        GenerateEvent(evt.PanelId, 0, 0, "SrvPanel_SpecMessage", "SrvPanel_SpecMessage_36", EventType.Warning);
                    }
                }
            }
            else if (ev.EventSourceType == QUANOMEXSystemMan.EventSourceType.Device)
            {
                // The cast relies on the source type matching the event object's class.
                QUANOMEXSystemMan.EventDevice evt = (QUANOMEXSystemMan.EventDevice)ev;

                Device dev;
                // Events for devices the store does not know are traced and dropped.
                if (!_srvCore.QueryDevice(evt.DeviceId, out dev))
                {
                    Trace.TraceWarning("SrvPanel.EventElement: EventDevice on unknown device!");
                    return;
                }

                // A soft-disabled device creates no events and gets no type update.
                if (dev.Status == DeviceStatus.SoftDisabled) return;

                // Not exclusive: a single event can create both a type event and a status event.
                if (evt.DevTypeValid)
                {
                    GenerateEvent(evt.PanelId, 0, evt.DeviceId, "SrvPanel_DeviceType", "SrvPanel_DeviceTypeUpdated", EventType.Warning);

                    Device devot;
                    // The device is queried again and the reported type written onto that copy
                    // before saving.
                    if (_srvCore.QueryDevice(evt.DeviceId, out devot))
                    {
                        devot.DevType = (DeviceType)evt.DevType;
                        long nId;
                        _srvCore.InsertUpdateDevice(devot, false, out nId, default(User));
                    }
                }

                // Statuses not listed here create no event.
                if (evt.DevStatusValid)
                {
                    if (evt.Status == QUANOMEXSystemMan.DeviceStatus.Changed)
                    {
                        GenerateEvent(evt.PanelId, 0, evt.DeviceId, "SrvPanel_Changed", "SrvPanel_DeviceChanged", EventType.Warning);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.DeviceStatus.Fault)
                    {
                        GenerateEvent(evt.PanelId, 0, evt.DeviceId, "SrvPanel_Fault", "SrvPanel_DeviceFault", EventType.Warning);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.DeviceStatus.Fire)
                    {
                        GenerateEvent(evt.PanelId, 0, evt.DeviceId, "SrvPanel_Fire", "SrvPanel_DeviceFire", EventType.Alarm);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.DeviceStatus.Initialising)
                    {
                        GenerateEvent(evt.PanelId, 0, evt.DeviceId, "SrvPanel_Init", "SrvPanel_DeviceInit", EventType.Warning);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.DeviceStatus.Normal)
                    {
                        GenerateEvent(evt.PanelId, 0, evt.DeviceId, "SrvPanel_Normal", "SrvPanel_DeviceNormal", EventType.Event);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.DeviceStatus.PreAlarm)
                    {
                        GenerateEvent(evt.PanelId, 0, evt.DeviceId, "SrvPanel_PreAlarm", "SrvPanel_DevicePreAlarm", EventType.Alarm);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.DeviceStatus.Removed)
                    {
                        GenerateEvent(evt.PanelId, 0, evt.DeviceId, "SrvPanel_Removed", "SrvPanel_DeviceRemoved", EventType.Warning);
                    }
                    else if (evt.Status == QUANOMEXSystemMan.DeviceStatus.Isolated)
                    {
                        GenerateEvent(evt.PanelId, 0, evt.DeviceId, "SrvPanel_Disabled", "SrvPanel_DeviceDisabled", EventType.Warning);
                    }
                }
            }
            else if (ev.EventSourceType == QUANOMEXSystemMan.EventSourceType.Zone)
            {
                QUANOMEXSystemMan.EventZone evt = (QUANOMEXSystemMan.EventZone)ev;

                List<Zone> list;
                // The zone is looked up by system Id and zone number; only the first match is
                // used.
                _srvCore.QueryZone("RefSystem=" + evt.SystemId.ToString() 
                    + " AND ZoneNumber=" + evt.ZoneNumber.ToString(), out list);

                // A zone number with no stored zone creates no event.
                if(list.Count > 0)
                {
                    // Fire creates an alarm; every other status is reported as the zone returning
                    // to normal.
                    if (evt.Status == QUANOMEXSystemMan.DeviceStatus.Fire)
                        GenerateEvent(0, list[0].Id, 0, "SrvPanel_Fire", "SrvPanel_ZoneFire", EventType.Alarm);
                    else
                        GenerateEvent(0, list[0].Id, 0, "SrvPanel_Normal", "SrvPanel_ZoneNormal", EventType.Event);
                }
            }
        }

        /// <summary>
        /// Turns a connection event of one manager into one stored event for each panel of that
        /// system, so a shared loss is reported per panel. Exceptions are traced and not passed
        /// back to the manager.
        /// </summary>
        private void EventConnection(QUANOMEXSystemMan system, QUANOMEXSystemConn.EventConnectionType ev)
        {
            try
            {
                // A system with no loaded panels creates no events.
                foreach (QUANOMEXPanel panel in system.GetAllPanels())
                {
                    // Written for every panel and event type, including types that create no
                    // stored event.
                    Console.WriteLine("Panel " + panel.PanelNumber.ToString() + " " + ev.ToString());

                    if (ev == QUANOMEXSystemConn.EventConnectionType.Start)
                    {
                        GenerateEvent(panel.PanelId, 0, 0, "SrvPanel_CommStartDesc", "SrvPanel_CommStartDetails", EventType.Event);
                    }
                    else if (ev == QUANOMEXSystemConn.EventConnectionType.ConnetionLost)
                    {
                        GenerateEvent(panel.PanelId, 0, 0, "SrvPanel_CommFailDesc", "SrvPanel_CommFailDetails", EventType.Warning);
                    }
                    else if (ev == QUANOMEXSystemConn.EventConnectionType.Reconnected)
                    {
                        GenerateEvent(panel.PanelId, 0, 0, "SrvPanel_CommStartDesc", "SrvPanel_CommRecovDetails", EventType.Event);
                    }
                    else if (ev == QUANOMEXSystemConn.EventConnectionType.UnableToConnect)
                    {
                        GenerateEvent(panel.PanelId, 0, 0, "SrvPanel_CommFailDesc", "SrvPanel_CommFailUnableToConnect", EventType.Warning);
                    }
                    else if (ev == QUANOMEXSystemConn.EventConnectionType.ConnectedButNoReply)
                    {
                        GenerateEvent(panel.PanelId, 0, 0, "SrvPanel_CommFailDesc", "SrvPanel_CommFailPossibleWrongBMS", EventType.Warning);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvPanel.EventConnection: Exception " + e.Message);
            }
        }

        /// <summary>
        /// Stamps an event with the current local time, fills its references and hands it to
        /// NewEvent. Zero is passed for panel, zone or device where the event does not concern one;
        /// exceptions are traced and turned into false.
        /// </summary>
        private bool GenerateEvent(long nRefPanel, long nRefZone, long nRefDevice, string sEvtDescription, string sEvtDetails, EventType evtType)
        {
            try
            {
                Event ev = new Event();
                ev.Type = evtType;
                // DateTime.Now is local time, while events built by MakeEvent take the time of the
                // state change instead.
                ev.DateTime = DateTime.Now;
                ev.Description = sEvtDescription;
                ev.Details = sEvtDetails;
                ev.RefPanel = nRefPanel;
                ev.RefZone = nRefZone;
                ev.RefDevice = nRefDevice;
                _srvCore.NewEvent(ev);
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("SrvPanel.GenerateEvent: Exception " + e.Message);
                return false;
            }
        }

        // Generate a list of active events, being allowed to filter according to event types.
        // To be use by the client process to refresh its event list from time to time, while event
        // broadcast will keep it updated meanwhile. The purpose is to synchronize these two processes.
        public void GetActiveEvents(bool bAlarm, bool bFault, ref List<Event> list)
        {
            // With both categories off the list is left unchanged.
            if ((bAlarm == false) && (bFault == false)) return;

            // Rebuilds events from cached state instead of stored history and appends them to the
            // caller's list. Per system it adds zone alarms from the first panel's zone LEDs, then
            // per panel a single no-connection fault or, when connected, one event per active
            // status, LED and device state.
            lock (_dicSystem)
            {
                // along all the systems
                foreach (QUANOMEXSystemMan man in new List<QUANOMEXSystemMan>(_dicSystem.Values))
                {
                    // Zone alarms are read from the first panel only, as in GetZoneStatus.
                    if (man.GetAllPanels().Count > 0)
                    {
                        QUANOMEXPanel panel = man.GetAllPanels()[0];
                        List<Zone> listZd;
                        // The system's zones are queried so that each zone number can be turned
                        // into a zone Id.
                        _srvCore.QueryZone("RefSystem=" + man.SystemId.ToString(), out listZd);

                        // Detectors in alarm status, over all the zones
                        for (int nZone = 0; nZone < panel.LedZoneFire.GetLength(0); nZone++)
                        {
                            // Index 0 is zone number 1, so a lit entry at index 2 is matched to
                            // the stored zone with ZoneNumber 3.
                            if (panel.LedZoneFire[nZone] > 0 && bAlarm)
                            {
                                // FirstOrDefault returns the first stored zone with that number.
                                long nIdZone = listZd.FirstOrDefault(a => (a.ZoneNumber == (nZone + 1))).Id;
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, nIdZone, 0,
                                    "SrvPanel_Fire", "SrvPanel_ZoneFire", EventType.Alarm));
                            }
                        }
                    }

                    // along all the panels
                    foreach (QUANOMEXPanel panel in man.GetAllPanels())
                    {
                        // While disconnected, only the no-connection fault is added and the
                        // panel's cached alarms are ignored.
                        if (!man.IsConnected)
                        {
                            // Added once per panel, all timed with the manager's
                            // LastConnectionLost.
                            if (bFault) list.Add(MakeEvent(man.LastConnectionLost, man.SystemId, panel.PanelId, 0, 0,
                                "SrvPanel_PanelDiscted", "SrvPanel_PanelNoConn", EventType.Warning));
                        }
                        else
                        {
                            // Sounding alarms count as fire, as in the status readers above.
                            if ((panel.Fire.Status || panel.SoundAlarmsOn.Status) && bAlarm)
                            {
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_Fire", "SrvPanel_PanelFire", EventType.Alarm));
                            }

                            // PreAlarm is sorted under faults here and typed as a warning, unlike
                            // the device PreAlarm event in EventElement.
                            if (panel.PreAlarm.Status && bFault)
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_PreAlarm", "SrvPanel_PanelPreAlarm", EventType.Warning));

                            if (panel.Fault.Status && bFault)
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_Fault", "SrvPanel_PanelFault", EventType.Warning));

                            if (panel.LedFireBrigadeAck > 0 && bFault)
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_FireBrigade", "SrvPanel_FireBrigadeLed", EventType.Warning));

                            if (panel.LedAlarmSilence > 0 && bFault)
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_AlarmSilence", "SrvPanel_AlarmSilenceLed", EventType.Warning));

                            if (panel.LedAlarmFault > 0 && bFault)
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_AlarmFault", "SrvPanel_AlarmFaultLed", EventType.Warning));

                            // LedFireQueue depends on bAlarm but is still typed as a warning.
                            if (panel.LedFireQueue > 0 && bAlarm)
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_Fire", "SrvPanel_FireLed", EventType.Warning));

                            if (panel.LedFaultQueue > 0 && bFault)
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_Fault", "SrvPanel_FaultLed", EventType.Warning));

                            if (panel.LedTestQueue > 0 && bFault)
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_Test", "SrvPanel_TestLed", EventType.Warning));

                            if (panel.LedSupplyFault > 0 && bFault)
                                list.Add(MakeEvent(panel.Fire.LastChange, man.SystemId, panel.PanelId, 0, 0,
                                    "SrvPanel_SupplyFault", "SrvPanel_SupplyFaultLed", EventType.Warning));

                            List<QUANOMEXPanel.DeviceData> listDev = new List<QUANOMEXPanel.DeviceData>();
                            // The filters for alarms and faults are passed through, so the device
                            // list already reflects bAlarm and bFault.
                            panel.GetDevicesStatus(true, bAlarm, bFault, false, ref listDev);
                            foreach (QUANOMEXPanel.DeviceData data in listDev)
                            {
                                // Only Fire, PreAlarm, Fault and Removed add entries; each is
                                // timed with the device's own last status change.
                                if (data.DevStatus == QUANOMEXSystemMan.DeviceStatus.Fire)
                                {
                                    list.Add(MakeEvent(data.LastStatusChange, man.SystemId, panel.PanelId, data.ZoneId,
                                        data.Id, "SrvPanel_Fire", "SrvPanel_DeviceFire", EventType.Alarm));
                                }
                                else if (data.DevStatus == QUANOMEXSystemMan.DeviceStatus.PreAlarm)
                                {
                                    list.Add(MakeEvent(data.LastStatusChange, man.SystemId, panel.PanelId, data.ZoneId,
                                        data.Id, "SrvPanel_PreAlarm", "SrvPanel_DevicePreAlarm", EventType.Warning));
                                }
                                else if (data.DevStatus == QUANOMEXSystemMan.DeviceStatus.Fault)
                                {
                                    list.Add(MakeEvent(data.LastStatusChange, man.SystemId, panel.PanelId, data.ZoneId,
                                        data.Id, "SrvPanel_Fault", "SrvPanel_DeviceFault", EventType.Warning));
                                }
                                else if (data.DevStatus == QUANOMEXSystemMan.DeviceStatus.Removed)
                                {
                                    list.Add(MakeEvent(data.LastStatusChange, man.SystemId, panel.PanelId, data.ZoneId,
                                        data.Id, "SrvPanel_Removed", "SrvPanel_DeviceRemoved", EventType.Warning));
                                }
                            }
                        }
                    }
                }
            }
        }

        // Utility to create an event form arranged parameters
        private Event MakeEvent(DateTime dt, long nRefSystem, long nRefPanel, long nRefZone,
            long nRefDevice, string sEvtDescription, string sEvtDetails, EventType evtType)
        {
            // Builds an event without submitting it; the caller decides the timestamp and adds the
            // result to its list.
            Event e = new Event();
            // The given time is kept, so rebuilt events carry the time of the underlying change.
            e.DateTime = dt;
            e.Type = evtType;
            e.Description = sEvtDescription;
            e.Details = sEvtDetails;
            e.RefPanel = nRefPanel;
            e.RefZone = nRefZone;
            e.RefSystem = nRefSystem;
            e.RefPanel = nRefPanel;
            e.RefDevice = nRefDevice;
            return e;
        }

        // Generate a list with devices isolated (this kind of event will be lost from live-survey), 
        // then include them as disabled devices for any WebClient.
        public void GetDisabledDevices(ref List<Device> list)
        {
            // Appends one Device for each entry the panels return with this flag combination,
            // walking every panel of every loaded system; nothing is removed from the caller's
            // list.
            lock (_dicSystem)
            {
                // along all the systems
                foreach (QUANOMEXSystemMan man in new List<QUANOMEXSystemMan>(_dicSystem.Values))
                {
                    // along all the panels
                    foreach (QUANOMEXPanel panel in man.GetAllPanels())
                    {
                        List<QUANOMEXPanel.DeviceData> listDev = new List<QUANOMEXPanel.DeviceData>();
                        // The flags differ from the other callers only in the first and last
                        // positions, so which devices come back depends on GetDevicesStatus.
                        panel.GetDevicesStatus(true, false, false, true, ref listDev);
                        foreach (QUANOMEXPanel.DeviceData data in listDev)
                        {
                            Device d = new Device();
                            d.RefPanel = panel.PanelId;
                            d.Id = data.Id;
                            d.Address = data.Address;
                            d.DevType = (DeviceType)data.DevType;
                            d.Loop = data.Loop;
                            // Every returned device is marked Isolated whatever its cached
                            // DevStatus, and RefZone is left unset.
                            d.Status = DeviceStatus.Isolated;
                            list.Add(d);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
