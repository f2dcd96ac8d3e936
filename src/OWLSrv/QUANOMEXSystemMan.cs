using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace Vallator.QUANOMEX.OWLSrv
{
    /// <summary>
    /// Manages one networked panel system over one connection. Every command and reply runs under
    /// _lockConn, and _dicPanel holds the panels sharing this system number.
    /// </summary>
    class QUANOMEXSystemMan
    {
        public bool IsConnected
        {
            get
            {
                return this._bDataConnectionEstablished;
            }
        }

        public DateTime LastConnectionLost
        {
            get
            {
                return this._dtLastConnectionLost;
            }
        }

        public long SystemId
        {
            get
            {
                return this._nSystemId;
            }
        }

        public int SystemNumber
        {
            get
            {
                return _nSystemNumber;
            }
            set
            {
                _nSystemNumber = value;
            }
        }

        public string ConnectionInfo
        {
            get 
            {
                if (this._conn == null)
                {
                    return "";
                }
                else
                {
                    return this._conn.ConnectionInfo;
                }
            }
        }

        public bool PanelDisplayUpdate
        {
            get
            {
                return this._bPanelDisplayUpdate;
            }
            set
            {
                this._bPanelDisplayUpdate = value;
            }
        }

        public int PollingDeviceStatus
        {
            get
            {
                return _nPollingDeviceStatus;
            }
            set
            {
                _nPollingDeviceStatus = value;
            }
        }

        public int PollingPanelStatus
        {
            get
            {
                return _nPollingPanelStatus;
            }
            set
            {
                _nPollingPanelStatus = value;
            }
        }

        public int MessageTries
        {
            get
            {
                return this._nMessageTries;
            }
            set
            {
                this._nMessageTries = value;
            }
        }

        public int WaitBetweenCommands
        {
            get
            {
                return this._nWaitBetweenCommands;
            }
            set
            {
                this._nWaitBetweenCommands = value;
            }
        }

        public delegate void EventConnection_Delegate(QUANOMEXSystemMan system, QUANOMEXSystemConn.EventConnectionType ev);
        public delegate void EventElement_Delegate(EventBase ev);
        public event EventConnection_Delegate OnEventConnection;
        public event EventElement_Delegate OnEventElement;
        public delegate void DeviceScanCompleted_Delegate(QUANOMEXSystemMan system);
        public event DeviceScanCompleted_Delegate OnEventDeviceScanCompleted;

        public enum EventSourceType
        {
            Panel,
            Zone,
            Device
        }

        public class EventBase
        {
            public EventSourceType EventSourceType;
            public long SystemId;
        }

        public class EventPanel : EventBase
        {
            public long PanelId;
            public Boolean PanTypeValid;
            public PanelType PanType;
            public int MessageId;
            public PanelStatus Status;
        }
        public class EventDevice : EventBase
        {
            public long PanelId;
            public long DeviceId;
            public Boolean DevTypeValid;
            public DeviceType DevType;
            public Boolean DevStatusValid;
            public DeviceStatus Status;
        }
        public class EventZone : EventBase
        {
            public long ZoneNumber;
            public DeviceStatus Status;
        }

        public enum PanelType
        {
            Unknown = 0,
            RussianJunoNET = 27,
            JunoNET = 12,
            Junior = 14,
            JuniorOEM = 15,
            Gekko = 49,
            OctoPlus = 50
        }

        public enum PanelStatus
        {
            Normal = 0,
            Fault = 1,
            PreAlarm = 2,
            Fire = 3,
            NoConnection = 50
        }


        public enum DeviceType
        {
            Unknown = -1,         // Device types =========================
            NotFitted,            //  0
            Sounder,              //  1
            IOUnit,               //  2
            IonisationDetector,   //  3
            ZoneMonitor,          //  4
            OpticalDetector,      //  5
            HeatDetector,         //  6
            CallPoint,            //  7
            NatGasDetector,       //  8
            FireModule,           //  9
            GasModule,            // 10
            MonitorModule,        // 11
            ControlModule,        // 12
            Soundermodule,        // 13
            ModuleA,              // 14
            OutputModule,         // 15
            IRBeam,               // 16
            CODetector,           // 17
            SensorA,              // 18
            SensorB,              // 19
            HighSensOpt,          // 20
            MultiSensor,          // 21
            DualSensor,           // 22
            ViewSensor,           // 23
            HighTempHeat,         // 24
            HMO,                  // 25
            Elotecniq,            // 26
            Aspirating,           // 27
            Aspect,               // 28
            LinearHeat,           // 29
            FlameDetector,        // 30
            XP95CallPoint,       // 31
            SprinklerSwitch,      // 32  
            Unrecognised          // 33
        }

        public enum DeviceStatus
        {
            Unknown = -1, // Device Statuses ====
            Normal,       //  0
            Fault,        //  1
            PreAlarm,     //  2
            Fire,         //  3
            Changed,      //  4
            Removed,      //  5
            Initialising, //  6
            Isolated = 20 // 20
        }


        /// <summary>
        /// Gekko and OctoPlus number loops from 0; all other panel types start at 1.
        /// </summary>
        public static int GetLoopFirstNumber(PanelType panType)
        {
            if (panType == PanelType.Gekko || panType == PanelType.OctoPlus)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// The highest loop number depends on panel type: 127 for Gekko, OctoPlus and any type not
        /// listed, 96 for JunoNET, and 2 for Junior and JuniorOEM.
        /// </summary>
        public static int GetLoopLastNumber(PanelType panType)
        {
            if (panType == PanelType.Gekko || panType == PanelType.OctoPlus)
            {
                return 127;
            }
            else if (panType == PanelType.JunoNET)
            {
                return 96;
            }
            else if(panType == PanelType.Junior || panType == PanelType.JuniorOEM)
            {
                return 2;
            }
            else
            {
                return 127;
            }
        }

        /// <summary>
        /// Gekko and OctoPlus return 125; every other type, JunoNET and Junior included, returns
        /// 126.
        /// </summary>
        public static int GetDeviceLastAddress(PanelType panType)
        {
            if (panType == PanelType.Gekko || panType == PanelType.OctoPlus)
            {
                return 125;
            }
            else switch (panType)
            {
                case PanelType.JunoNET:
                case PanelType.Junior:
                    break;
                default:
                    return 126;
            }
            return 126;
        }

        /// <summary>
        /// The four LCD line buffers must be allocated here, because UpdateFullInfo writes into
        /// them by index and EventConnection clears them. Subscribing to the connection's events is
        /// what starts and stops polling.
        /// </summary>
        public QUANOMEXSystemMan(QUANOMEXSystemConn conn, long nSystemId, int nLoopsPerPanel)
        {
            this._conn = conn;
            this._nSystemId = nSystemId;
            this._nLoopsPerPanel = nLoopsPerPanel;
            this._aLCDText[0] = new char[40];
            this._aLCDText[1] = new char[40];
            this._aLCDText[2] = new char[40];
            this._aLCDText[3] = new char[40];
            this._conn.OnEventConnection += new QUANOMEXSystemConn.EventConnection_Delegate(this.EventConnection);
        }

        /// <summary>
        /// Unsubscribing with a fresh delegate works because delegate equality compares target and
        /// method. StopPolling blocks until the polling thread has left its loop.
        /// </summary>
        public void Dispose()
        {
            this._conn.OnEventConnection -= new QUANOMEXSystemConn.EventConnection_Delegate(this.EventConnection);
            this.StopPolling();
        }

        public void TraceData(string sTX, string sRX)
        {
            Trace.WriteLine("[" + this._nSystemNumber.ToString() + "] - " + this._conn.TCPIPAddress + ":" + this._conn.TCPIPPort.ToString() + " - TX: " + sTX + "  ->  RX: " + sRX);
        }


        /// <summary>
        /// Level 0 traces information, 1 a warning and 2 an error; any other level is dropped
        /// silently.
        /// </summary>
        protected void TraceMsg(int nLevel, string format, params object[] args)
        {
            String msg = String.Format(format, args);
            switch (nLevel)
            {
                case 0:
                    System.Diagnostics.Trace.TraceInformation(msg);
                    break;
                case 1:
                    System.Diagnostics.Trace.TraceWarning(msg);
                    break;
                case 2:
                    System.Diagnostics.Trace.TraceError(msg);
                    break;
            }
        }


        public void AddPanel(QUANOMEXPanel panel)
        {
            lock (this._dicPanel)
            {
                this._dicPanel[panel.PanelId] = panel;
            }
        }

        public void RemovePanel(long nPanelId)
        {
            lock (this._dicPanel)
            {
                this._dicPanel.Remove(nPanelId);
            }
        }

        public bool ContainsPanel(long nPanelId)
        {
            lock (this._dicPanel)
            {
                return this._dicPanel.ContainsKey(nPanelId);
            }
        }

        public bool GetPanel(long nPanelId, ref QUANOMEXPanel panel)
        {
            lock (this._dicPanel)
            {
                return this._dicPanel.TryGetValue(nPanelId, out panel);
            }
        }

        public List<QUANOMEXPanel> GetAllPanels()
        {
            lock (this._dicPanel)
            {
                return this._dicPanel.Values.ToList<QUANOMEXPanel>();
            }
        }

        // Returns true if data on panel was foynd in memory
        private bool GetLoopPhysicalNumber(long nPanelId, int nLoop, ref int nPhysicalLoop)
        {
            // Zeroed first so callers see 0 when the panel is not in memory.
            nPhysicalLoop = 0;
            QUANOMEXPanel panel = null;

            if (!this._dicPanel.TryGetValue(nPanelId, out panel))
            {
                return false;
            }

            int nLoopsPerPanel = 4;
            int nLoopOffset = 1;
            // A configured loops-per-panel value overrides the type-based defaults, including the
            // Juno/Junior rule below.
            if (this._nLoopsPerPanel > 0)
            {
                nLoopsPerPanel = this._nLoopsPerPanel;
            }
            else if (panel.Type == PanelType.JunoNET || panel.Type == PanelType.Junior || panel.Type == PanelType.JuniorOEM || panel.Type == PanelType.RussianJunoNET)
            {
                nLoopsPerPanel = 3;
                nLoopOffset = 0;
            }
            nPhysicalLoop = (panel.PanelNumber - 1) * nLoopsPerPanel + nLoop - nLoopOffset;

            return true;
        }

        /// <summary>
        /// Inverse of GetLoopPhysicalNumber: it splits a system-wide loop into a panel number and a
        /// per-panel loop. It always returns true.
        /// </summary>
        private bool GetLoopVirtualNumber(PanelType panelType, int nLoop, ref int nVirtualLoop, ref int nPanelNumber)
        {
            nVirtualLoop = 0;
            nPanelNumber = 0;
            switch (panelType)
            {
                case PanelType.JunoNET:
                case PanelType.Junior:
                case PanelType.JuniorOEM:
                case PanelType.RussianJunoNET:
                    {
                        int nLoopsPerPanel = 3;
                        int nLoopOffset = 0;
                        // The minus 1 keeps the third loop on its own panel. System loop 3 gives
                        // (3-1)/3+1 = panel 1, loop 3. System loop 4 gives panel 2, loop 1.
                        nPanelNumber = (nLoop - 1) / nLoopsPerPanel + 1;
                        nVirtualLoop = nLoop + nLoopOffset - (nPanelNumber - 1) * nLoopsPerPanel;
                    }
                    break;
                default:
                    {
                        int nLoopsPerPanel = (this._nLoopsPerPanel > 0) ? this._nLoopsPerPanel : 4;
                        int nLoopOffset = 1;
                        // The offset is 1 and there is no minus 1 here. With 4 loops, system loop
                        // 4 gives 4/4+1 = panel 2, and 4+1-4 = loop 1. System loop 0 gives panel
                        // 1, loop 1.
                        nPanelNumber = nLoop / nLoopsPerPanel + 1;
                        nVirtualLoop = nLoop + nLoopOffset - (nPanelNumber - 1) * nLoopsPerPanel;
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Each single-panel command sends {code, system number} and treats the command as accepted
        /// only when the one-byte reply equals a fixed acknowledge code. Here the code is 6.
        /// nPanelId is not used, because the system number selects the panel.
        /// </summary>
        public bool SilenceBuzzer(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 198, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 6);
            }
            return false;
        }

        /// <summary>
        /// No reply is expected, so success only means the bytes were sent.
        /// </summary>
        public bool ResetPanel(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 199, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, false, 0))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            return true;
        }

        public bool EvacuateToggle(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 200, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 8);
            }
            return false;
        }

        public bool SilenceAlarms(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 201, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 9);
            }
            return false;
        }

        public bool AuxRelayToggle(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 203, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 11);
            }
            return false;
        }

        /// <summary>
        /// Waits out WaitBetweenCommands since the previous detector command, polling every 100 ms,
        /// before taking the connection lock.
        /// </summary>
        public bool EnableDetector(bool bEnable, long nPanelId, int nLoop, int nAddress)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            QUANOMEXPanel panel = null;

            // Read without locking _dicPanel, unlike the public panel accessors.
            if (!this._dicPanel.TryGetValue(nPanelId, out panel))
            {
                return false;
            }

            int nPhysicalLoop = 0;
            if (!GetLoopPhysicalNumber(nPanelId, nLoop, ref nPhysicalLoop))
            {
                return false;
            }

            byte[] baResponse = null;

            if (this._nWaitBetweenCommands > 0)
            {
                while ((DateTime.Now - _dtLastCommandSent).TotalMilliseconds < this._nWaitBetweenCommands)
                {
                    Thread.Sleep(100);
                }
            }

            lock (this._lockConn)
            {
                // Stamped inside the lock so the next caller's wait measures from this send.
                this._dtLastCommandSent = DateTime.Now;

                byte nCommand = 0;
                // Gekko and OctoPlus use the opposite enable/disable codes from the other panel
                // types.
                if (panel.Type == PanelType.Gekko || panel.Type == PanelType.OctoPlus)
                {
                    nCommand = bEnable ? (byte)204 : (byte)205;
                }
                else
                {
                    nCommand = bEnable ? (byte)205 : (byte)204;
                }

                byte[] baCmd = new byte[] { nCommand, (byte)this._nSystemNumber, (byte)nPhysicalLoop, (byte)nAddress };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                // Either acknowledge code is accepted whether enabling or disabling.
                return (baResponse[0] == 13 || baResponse[0] == 12);
            }
            return false;
        }

        public bool EnableLoop(bool bEnable, long nPanelId, int nLoop)
        {
            return false;
        }

        public bool EnableZone(bool bEnable, long nPanelId, int nZoneNumber)
        {
            return false;
        }

        public bool GetDeviceInfo(long nPanelId, Device device, ref int nAnalogValue, ref bool bIsolateStatus, ref DeviceType devType, ref int nDevMake)
        {
            return GetDeviceInfo(nPanelId, device.Loop, device.Address, ref nAnalogValue, ref bIsolateStatus, ref devType, ref nDevMake);
        }

        /// <summary>
        /// Out values are reset first, so a failure reports AV 0, not isolated, NotFitted and make
        /// 0.
        /// </summary>
        public bool GetDeviceInfo(long nPanelId, int nLoop, int nAddress, ref int nAnalogValue, ref bool bIsolateStatus, ref DeviceType devType, ref int nDevMake)
        {
            nAnalogValue = 0;
            bIsolateStatus = false;
            devType = DeviceType.NotFitted;
            nDevMake = 0;

            if (!this._conn.IsConnected)
            {
                return false;
            }

            int nPhysicalLoop = 0;
            if (!GetLoopPhysicalNumber(nPanelId, nLoop, ref nPhysicalLoop))
            {
                return false;
            }


            byte[] baResponse = null;

            lock (this._lockConn)
            {
                // Addresses below 127 use the standard command. Any higher address selects the
                // alternate command code.
                byte nCommand = (byte)((nAddress < 127) ? (byte)210 : (byte)219);

                byte[] baCmd = new byte[] { nCommand, (byte)this._nSystemNumber, (byte)nPhysicalLoop, (byte)nAddress };
                if (!SendCommand(baCmd, out baResponse, true, 3))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse == null || baResponse.Length != 3)
            {
                return false;
            }

            // The three reply bytes arrive in the order LSB, MSAV, MSB.
            byte MSAV = baResponse[1];
            byte LSB = baResponse[0];
            byte MSB = baResponse[2];


            // Only the low 7 bits of each byte are data. Bit 5 of MSAV supplies the analogue
            // value's bit 7: LSB 0x10 with MSAV 0x20 gives 16 + 128 = 144.
            nAnalogValue = LSB & 127;
            nAnalogValue += (MSAV & 32) << 2;
            // Bit 4 of MSAV is the isolate flag.
            bIsolateStatus = ((MSAV >> 4) & 1) > 0;

            int nDevCode = 0;
            // The device code takes its low nibble from MSAV and its high nibble from MSB. MSAV
            // 0x05 with MSB 0x31 gives 5 + 16 = 21. Bits 4 to 6 of MSB give make 3.
            nDevCode = (int)(MSAV & 15);
            nDevCode += (int)((MSB & 15) << 4);
            // Codes outside DeviceType leave devType at NotFitted.
            if (Enum.IsDefined(typeof(DeviceType), nDevCode))
            {
                devType = (DeviceType)nDevCode;
            }

            nDevMake = (int)((MSB >> 4) & 7);

            TraceMsg(0, "GetDeviceInfo({0}, {1}, {2}) - AV = {3}, Isolated = {4}, DevType = {5}", nPanelId, nLoop, nAddress, nAnalogValue, bIsolateStatus, devType);
            return true;
        }

        public bool SetIO(bool bSet, long nPanelId, int nLoop, int nAddress, int nRelay)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            int nPhysicalLoop = 0;
            if (!GetLoopPhysicalNumber(nPanelId, nLoop, ref nPhysicalLoop))
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                // 211 sets the output and 212 clears it; the panel acknowledges with 19 or 20.
                byte nCommand = (byte)(bSet ? 211 : 212);

                byte[] baCmd = new byte[] { nCommand, (byte)this._nSystemNumber, (byte)nPhysicalLoop, (byte)nAddress, (byte)nRelay };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }
                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                // The acknowledge code differs for set and clear, so a reply for the other action
                // counts as failure.
                return (baResponse[0] == (bSet ? 19 : 20));
            }
            return false;
        }

        public bool GetDeviceDescription(long nPanelId, Device device, ref string sDescription)
        {
            return GetDeviceDescription(nPanelId, device.Loop, device.Address, ref sDescription);
        }

        public bool GetDeviceDescription(long nPanelId, int nLoop, int nAddress, ref string sDescription)
        {
            sDescription = "";

            if (!this._conn.IsConnected)
            {
                return false;
            }

            int nPhysicalLoop = 0;
            if (!GetLoopPhysicalNumber(nPanelId, nLoop, ref nPhysicalLoop))
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte nCommand = (byte)((nAddress < 127) ? (byte)213 : (byte)220);

                byte[] baCmd = new byte[] { nCommand, (byte)this._nSystemNumber, (byte)nPhysicalLoop, (byte)nAddress };
                // 23 bytes are requested, but only the first 22 are decoded as the description
                // text.
                if (!SendCommand(baCmd, out baResponse, true, 23))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse == null || baResponse.Length < 22)
            {
                return false;
            }

            sDescription = System.Text.Encoding.ASCII.GetString(baResponse, 0, 22);
            return true;
        }

        public bool GetZoneNumberForDevice(long nPanelId, Device device, ref int nZoneNumber)
        {
            return GetZoneNumberForDevice(nPanelId, device.Loop, device.Address, ref nZoneNumber);
        }

        public bool GetZoneNumberForDevice(long nPanelId, int nLoop, int nAddress, ref int nZoneNumber)
        {
            nZoneNumber = 0;

            if (!this._conn.IsConnected)
            {
                return false;
            }

            int nPhysicalLoop = 0;
            if (!GetLoopPhysicalNumber(nPanelId, nLoop, ref nPhysicalLoop))
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte nCommand = (byte)((nAddress < 127) ? 214 : 221);

                byte[] baCmd = new byte[] { nCommand, (byte)this._nSystemNumber, (byte)nPhysicalLoop, (byte)nAddress };
                if (!SendCommand(baCmd, out baResponse, true, 2))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse == null || baResponse.Length != 2)
            {
                return false;
            }

            byte LSB = baResponse[0];
            byte MSB = baResponse[1];

            // Zone number bytes carry 7 bits each: MSB 2, LSB 5 gives 2<<7 | 5 = 261.
            nZoneNumber = MSB;
            nZoneNumber = nZoneNumber << 7;
            nZoneNumber = nZoneNumber | LSB;

            return true;
        }

        /// <summary>
        /// Broadcast to system number 0 with no reply expected, so true only means the bytes were
        /// sent.
        /// </summary>
        public bool AllPanelsAlert(bool bSet)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte nCommand = (byte)(bSet ? 215 : 216);
                byte[] baCmd = new byte[] { nCommand, (byte)0 };
                if (!SendCommand(baCmd, out baResponse, false, 0))
                {
                    return false;
                }
            }

            return true;
        }


        public bool PanelAlert(bool bSet, long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte nCommand = (byte)(bSet ? 217 : 218);
                byte[] baCmd = new byte[] { nCommand, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                // The acknowledge is 25 for set and 26 for clear.
                return (baResponse[0] == (byte)(bSet ? 25 : 26));
            }
            return false;
        }


        public bool SendkeyDepression(long nPanelId, byte nKey)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 224, (byte)this._nSystemNumber, nKey};
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                // The panel acknowledges a key press by echoing the key code.
                return (baResponse[0] == nKey);
            }
            return false;
        }

        public bool GetDeviceStatus(long nPanelId, Device device, ref DeviceStatus devStat)
        {
            return GetDeviceStatus(nPanelId, device.Loop, device.Address, ref devStat);
        }

        /// <summary>
        /// Returns true even when the reply byte is not a known status; devStat then stays Unknown.
        /// </summary>
        public bool GetDeviceStatus(long nPanelId, int nLoop, int nAddress, ref DeviceStatus devStat)
        {
            devStat = DeviceStatus.Unknown;

            if (!this._conn.IsConnected)
            {
                return false;
            }

            int nPhysicalLoop = 0;
            if (!GetLoopPhysicalNumber(nPanelId, nLoop, ref nPhysicalLoop))
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte nCommand = (byte)((nAddress < 127) ? 227 : 230);

                byte[] baCmd = new byte[] { nCommand, (byte)this._nSystemNumber, (byte)nPhysicalLoop, (byte)nAddress};
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse == null || baResponse.Length != 1)
            {
                return false;
            }

            try
            {
                int nDevStat = (int)baResponse[0];

                if (Enum.IsDefined(typeof(DeviceStatus), nDevStat))
                {
                    devStat = (DeviceStatus)nDevStat;
                }
            }
            catch (System.Exception x)
            {
                System.Diagnostics.Trace.WriteLine("QUANOMEXSystemMan.GetDeviceStatus - Exception: " + x.Message);
            }
            return true;
        }

        /// <summary>
        /// Reply bits 0 to 3 are fault, pre-alarm, fire and disabled. All flags are false when the
        /// call fails.
        /// </summary>
        public bool GetLoopStatus(long nPanelId, int nLoop, ref Boolean bFault, ref Boolean bPreAlarm, ref Boolean bFire, ref Boolean bDisabled)
        {
            bFault      = false;
            bPreAlarm   = false;
            bFire       = false;
            bDisabled   = false;

            if (!this._conn.IsConnected)
            {
                return false;
            }

            int nPhysicalLoop = 0;
            if(!GetLoopPhysicalNumber(nPanelId, nLoop, ref nPhysicalLoop))
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 231, (byte)this._nSystemNumber, (byte)nPhysicalLoop};
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }

                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse == null || baResponse.Length != 1)
            {
                return false;
            }

            bFault      = (baResponse[0] & 1) > 0;
            bPreAlarm   = (baResponse[0] & 2) > 0;
            bFire       = (baResponse[0] & 4) > 0;
            bDisabled   = (baResponse[0] & 8) > 0;


            return true;
        }

        /// <summary>
        /// The Cycle and Toggle commands below use codes 240 to 246 and are acknowledged with 64 to
        /// 70 in the same order.
        /// </summary>
        public bool CycleFireSignals(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 240, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 64);
            }
            return false;
        }
        public bool CycleFaultSignals(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 241, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 65);
            }
            return false;
        }

        public bool CycleTestSignals(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 242, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 66);
            }
            return false;
        }

        public bool CycleDisabledSignals(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 243, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 67);
            }
            return false;
        }


        public bool SoundersToggle(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 244, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 68);
            }
            return false;
        }

        public bool SelectedDetectorsToggle(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 245, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 69);
            }
            return false;
        }

        public bool DelaysActiveToggle(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 246, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 1))
                {
                    return false;
                }
            }

            if (baResponse != null && baResponse.Length == 1)
            {
                return (baResponse[0] == 70);
            }

            return false;
        }




        public bool AllPanelsSilence()
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 249, (byte)0 };
                if (!SendCommand(baCmd, out baResponse, false, 0))
                {
                    return false;
                }
            }

            return true;
        }

        public bool AllPanelsReset()
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 250, (byte)0 };
                if (!SendCommand(baCmd, out baResponse, false, 0))
                {
                    return false;
                }
            }

            return true;
        }

        public bool AllPanelsEvacuate()
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 251, (byte)0 };
                if (!SendCommand(baCmd, out baResponse, false, 0))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the zone fire lamps for this system with command 228. It raises a zone event only
        /// when a zone goes from unlit to lit or back.
        /// </summary>
        private bool UpdateZoneFireLamps(long nPanelId)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            QUANOMEXPanel panel = null;

            if(!this._dicPanel.TryGetValue(nPanelId, out panel))
            {
                return false;
            }

            byte[] baResponse = null;
            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 228, (byte)this._nSystemNumber, (byte)0};
                if (!SendCommand(baCmd, out baResponse, true, 11))
                {
                    return false;
                }
                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse == null || baResponse.Length != 11)
            {
                return false;
            }

            // The old lamp states are copied first so transitions can be found after the array is
            // overwritten in place.
            int[] aLedZoneFireOld = new int[32];
            Array.Copy(panel.LedZoneFire, aLedZoneFireOld, 32);

            int nZone = 0;
            {
                // Reply bytes 0 to 4 hold fire bits for 32 zones, 7 zones per byte and 4 in the
                // last byte (4*7+4 = 32). Byte 1, bit 2 is zone 9.
                for(int i = 0; i < 5; i++)
                {
                    for (int j = 0; j < ((i == 4) ? 4 : 7); j++)
                    {
                        int nBitMask = (1 << j);
                        nZone = 7 * i + j;
                        panel.LedZoneFire[nZone] = ((baResponse[i] & nBitMask) > 0) ? 2 : 0; // FIRE
                    }
                }

                // Bytes 5 to 9 hold pre-alarm bits for the same zones. A set pre-alarm bit writes
                // 1 whatever the fire bit gave; a clear bit keeps the fire result.
                for (int i = 5; i < 10; i++)
                {
                    for (int j = 0; j < ((i == 9) ? 4 : 7); j++)
                    {
                        int nBitMask = (1 << j);
                        nZone = 7 * (i - 5) + j;
                        panel.LedZoneFire[nZone] = ((baResponse[i] & nBitMask) > 0) ? 1 : panel.LedZoneFire[nZone]; // PreAlarm
                    }
                }
            }

            nZone = 0;
            for (; nZone < 32; nZone++)
            {
                // Only changes between zero and non-zero raise an event, so a move between fire
                // (2) and pre-alarm (1) raises none. Both lit states are reported as Fire.
                if (panel.LedZoneFire[nZone] > 0 && aLedZoneFireOld[nZone] == 0 ||
                    panel.LedZoneFire[nZone] == 0 && aLedZoneFireOld[nZone] > 0)
                {
                    EventZone evZone = new EventZone();
                    evZone.EventSourceType = EventSourceType.Zone;
                    evZone.SystemId = this._nSystemId;
                    evZone.ZoneNumber = nZone + 1;
                    evZone.Status = (DeviceStatus)(panel.LedZoneFire[nZone] > 0 ? DeviceStatus.Fire : DeviceStatus.Normal);
                    
                    if (this.OnEventElement != null)
                    {
                        this.OnEventElement.Invoke(evZone);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Light poll with command 192. The 2-byte reply is a status bitmap and a panel type, and
        /// it is applied to every panel of this system.
        /// </summary>
        public bool UpdateBasicInfo(bool bFirstPanelPoll, ref bool bChangesDetected)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 192, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 2))
                {
                    return false;
                }
                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");

                // A reply longer than 2 bytes is logged as unexpected and the poll fails, which
                // makes the polling thread restart the connection.
                if (baResponse != null && baResponse.Length > 2)
                {
                    this.TraceMsg(0, "QUANOMEXSystemMan.UpdateBasicInfo - Unexpected number of bytes received as answer, disconnecting.");
                    return false;
                }
            }

            // _dicPanel is held while events are drained and parsed, so handlers run under this
            // lock.
            lock(this._dicPanel)
            {
                Boolean bResetEvent = false;
                Boolean bDevicesEvent = false;
                this.CheckForEventInformation(baResponse, ref bResetEvent, ref bDevicesEvent);

                foreach (var item in this._dicPanel)
                {
                    this.ParseBasicInfo(item.Value, baResponse, bDevicesEvent, bFirstPanelPoll, ref bChangesDetected);

                    // After a reset special message, every panel that showed fire, fault,
                    // pre-alarm or test first reports Normal (or NoConnection), and then its state
                    // is reset.
                    if (bResetEvent)
                    {
                        if (item.Value.Fire.Status || item.Value.Fault.Status || item.Value.PreAlarm.Status || item.Value.Test.Status)
                        {
                            EventPanel evPan = new EventPanel();
                            evPan.SystemId = this._nSystemId;
                            evPan.EventSourceType = EventSourceType.Panel;
                            evPan.PanelId = item.Value.PanelId;
                            evPan.PanTypeValid = false;
                            evPan.MessageId = 0;
                            evPan.Status = (PanelStatus)(this._conn.IsConnected ? PanelStatus.Normal : PanelStatus.NoConnection);

                            if (this.OnEventElement != null)
                            {
                                this.OnEventElement.Invoke(evPan);
                            }
                        }

                        item.Value.Reset();
                    }
                }
            }
            return true;
        }



        /// <summary>
        /// Bit 6 of the status byte means the panel has queued event records. They are drained
        /// until the end marker, or until a request fails, because a failed request also reports
        /// EOF.
        /// </summary>
        private void CheckForEventInformation(byte[] ba, ref bool bResetEvent, ref bool bDevicesEvent)
        {
            bResetEvent = false;
            bDevicesEvent = false;
            if (ba == null || ba.Length < 2)
            {
                return;
            }

            if ((ba[0] & 64) == 0)
            {
                return;
            }


            List<EventInfo> avEventInfo = new List<EventInfo>();
            lock (this._lockConn)
            {
                EventInfo eInfo = new EventInfo();
                eInfo.EOF = false;

                while (!eInfo.EOF)
                {
                    this.RequestEventInformation(false, out eInfo);

                    if (eInfo.EOF)
                    {
                        break;
                    }

                    // Special messages are de-duplicated by code within one drain. Device records
                    // are all kept, repeats included.
                    if (eInfo.Address == 0 && eInfo.SpecialMsg > 0)
                    {
                        if (!avEventInfo.Exists(s => (s.SpecialMsg == eInfo.SpecialMsg) ))
                        {
                            avEventInfo.Add(eInfo);
                        }
                    }
                    else if(eInfo.Address > 0)
                    {
                        avEventInfo.Add(eInfo);
                    }
                }
            }


            foreach (EventInfo ev in avEventInfo)
            {
                if (ev.Address == 0 && ev.SpecialMsg > 0)
                {
                    this.TraceMsg(0, "EventInfo: Special Message: " + ev.SpecialMsg);
                    foreach (var item in this._dicPanel)
                    {
                        // Special message 9 is treated as a reset. Each special message is
                        // forwarded to every panel of the system.
                        bResetEvent = bResetEvent || ev.SpecialMsg == 9;

                        EventPanel evPan = new EventPanel();
                        evPan.SystemId = this._nSystemId;
                        evPan.EventSourceType = EventSourceType.Panel;
                        evPan.PanelId = item.Key;
                        evPan.PanTypeValid = false;
                        evPan.MessageId = ev.SpecialMsg;

                        if (this.OnEventElement != null)
                        {
                            this.OnEventElement.Invoke(evPan);
                        }
                    }
                }
                else
                {
                    EventDevice evDevice = new EventDevice();
                    evDevice.SystemId = this._nSystemId;
                    evDevice.EventSourceType = EventSourceType.Device;

                    int nLoopVirtual = 0;
                    int nPanelNumber = 0;
                    // The loop is mapped using the first panel's type, so all panels in one system
                    // are assumed to share the loop layout.
                    this.GetLoopVirtualNumber(this._dicPanel.Values.First().Type, ev.Loop, ref nLoopVirtual, ref nPanelNumber);
                    QUANOMEXPanel panel = this._dicPanel.FirstOrDefault(s => (s.Value.PanelNumber == nPanelNumber)).Value;

                    // Records whose panel number has no configured panel are dropped without an
                    // event.
                    if (panel != null && panel.PanelId > 0)
                    {
                        evDevice.PanelId = panel.PanelId;
                        evDevice.DeviceId = panel.GetDeviceId(nLoopVirtual, ev.Address);
                        evDevice.DevTypeValid = false;
                        evDevice.DevStatusValid = true;
                        evDevice.Status = ev.DevStatus;
                        
                        // The status is stored only for a known device, but the event is still
                        // raised when DeviceId is 0.
                        if (evDevice.DeviceId > 0)
                        {
                            panel.UpdateDeviceStatus(evDevice.DeviceId, evDevice.Status);
                        }

                        if (this.OnEventElement != null)
                        {
                            this.OnEventElement.Invoke(evDevice);
                        }

                        this.TraceMsg(0, "EventInfo: System Loop: " + ev.Loop + " Loop: " + nLoopVirtual + " Address: " + ev.Address + "  Status:" + ev.DevStatus);

                        bDevicesEvent = true;
                    }
                }
            }
        }

        /// <summary>
        /// Compares the status bitmap with the panel's stored flags, stores the changes and raises
        /// events. A changed panel type raises its own event.
        /// </summary>
        private bool ParseBasicInfo(QUANOMEXPanel panel, byte[] ba, bool bZoneLampsUpdate, bool bFirstPanelPoll, ref bool bChangesDetected)
        {
            bChangesDetected = false;
            if (ba == null || ba.Length < 2)
            {
                return false;
            }

            // The first poll after a connect always raises a panel status event, even when nothing
            // changed.
            bool bEventDetected = bFirstPanelPoll;

            bool bFaultOld = panel.Fault.Status;
            bool bPreAlarmOld = panel.PreAlarm.Status;
            bool bFireOld = panel.Fire.Status;
            bool bTestOld = panel.Test.Status;
            bool bDisabledOld = panel.Disabled.Status;
            bool bAlarmsOnOld = panel.SoundAlarmsOn.Status;

            // Status
            bool bFaultNew      = (ba[0] & 1) > 0;
            bool bPreAlarmNew   = (ba[0] & 2) > 0;
            bool bFireNew       = (ba[0] & 4) > 0;
            bool bTestNew       = (ba[0] & 8) > 0;
            bool bDisabledNew   = (ba[0] & 16) > 0;
            bool bAlarmsOnNew   = (ba[0] & 32) > 0;

            // Panel type
            PanelType oldPanType = panel.Type;
            int nPanType = ba[1];
            // Unknown type codes keep the previous type and raise no type event.
            if (Enum.IsDefined(typeof(PanelType), nPanType))
            {
                panel.Type = (PanelType)nPanType;
            }
            if (oldPanType != panel.Type)
            {
                EventPanel evPan = new EventPanel();
                evPan.SystemId = this._nSystemId;
                evPan.EventSourceType = EventSourceType.Panel;
                evPan.PanelId = panel.PanelId;
                evPan.PanType = panel.Type;
                evPan.PanTypeValid = true;

                if (this.OnEventElement != null)
                {
                    this.OnEventElement.Invoke(evPan);
                }

                this.TraceMsg(0, "EventInfo: Panel type updated: " + panel.Type.ToString());
            }

            if (bAlarmsOnNew != bAlarmsOnOld)
            {
                panel.SoundAlarmsOn.Status = bAlarmsOnNew;
                this.TraceMsg(0, "Panel[{0}] - Sound Alarms On status changed to: {1}.", panel.PanelNumber, panel.SoundAlarmsOn.Status);
                bChangesDetected = true;
                bEventDetected = true;
            }

            // Disabled and test changes count as changes but do not by themselves raise a panel
            // status event.
            if (bDisabledNew != bDisabledOld)
            {
                panel.Disabled.Status = bDisabledNew;
                this.TraceMsg(0, "Panel[{0}] - Disabled status changed to: {1}.", panel.PanelNumber, panel.Disabled.Status);
                bChangesDetected = true;
                panel.LedDisabledQueue = (panel.Disabled.Status) ? 1 : 0;
            }

            if (bTestNew != bTestOld)
            {
                panel.Test.Status = bTestNew;
                this.TraceMsg(0, "Panel[{0}] - Test status changed to: {1}.", panel.PanelNumber, panel.Test.Status);
                bChangesDetected = true;
            }

            if (bFaultNew != bFaultOld)
            {
                panel.Fault.Status = bFaultNew;
                this.TraceMsg(0, "Panel[{0}] - Fault status changed to: {1}.", panel.PanelNumber, panel.Fault.Status);
                bChangesDetected = true;
                bEventDetected = true;
            }

            if (bPreAlarmNew != bPreAlarmOld)
            {
                panel.PreAlarm.Status = bPreAlarmNew;
                this.TraceMsg(0, "Panel[{0}] - Pre-Alarm status changed to: {1}.", panel.PanelNumber, panel.PreAlarm.Status);
                bChangesDetected = true;
                bEventDetected = true;
            }

            if (bFireNew != bFireOld)
            {
                panel.Fire.Status = bFireNew;
                this.TraceMsg(0, "Panel[{0}] - Fire status changed to: {1}.", panel.PanelNumber, panel.Fire.Status);
                bChangesDetected = true;
                bEventDetected = true;
            }

            // The zone lamps are re-read on any flag change, or when device events arrived.
            if (bChangesDetected || bZoneLampsUpdate)
            {
                this.UpdateZoneFireLamps(panel.PanelId);
            }
            
            if (bEventDetected)
            {
                EventPanel evPan = new EventPanel();
                evPan.SystemId = this._nSystemId;
                evPan.EventSourceType = EventSourceType.Panel;
                evPan.PanelId = panel.PanelId;
                evPan.PanTypeValid = false;
                evPan.MessageId = 0;

                // The event status takes the highest active state: fire (or sounders on), then
                // pre-alarm, then fault, then Normal or NoConnection.
                if (bFireNew || bAlarmsOnNew)
                {
                    evPan.Status = PanelStatus.Fire;
                }
                else if (bPreAlarmNew)
                {
                    evPan.Status = PanelStatus.PreAlarm;
                }
                else if (bFaultNew)
                {
                    evPan.Status = PanelStatus.Fault;
                }
                else
                {
                    evPan.Status = (PanelStatus)(this._conn.IsConnected ? PanelStatus.Normal : PanelStatus.NoConnection);
                }

                if (this.OnEventElement != null)
                {
                    this.OnEventElement.Invoke(evPan);
                }
            }
            return true;
        }


        /// <summary>
        /// Fetches one queued event record with command 225, or 226 to repeat the last one. eInfo
        /// starts as EOF, so every failure path also ends the drain loop.
        /// </summary>
        private bool RequestEventInformation(bool bRepeatLast, out EventInfo eInfo)
        {
            eInfo = new EventInfo();
            eInfo.EOF = true;

            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte nCmd = (byte)(bRepeatLast ? 226 : 225);
                byte[] baCmd = new byte[] { nCmd, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 4))
                {
                    return false;
                }
                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse == null || baResponse.Length < 4)
            {
                return false;
            }

            // The 4th byte is the sum of the low 7 bits of bytes 0 to 2, masked to 7 bits. Bytes
            // 127, 0, 0 sum to 127. A mismatch drops the record and ends the drain.
            byte bCheckSum = 0;
            for (int i = 0; i < 3; i++)
            {
                bCheckSum += (byte)(baResponse[i] & 127);
            }
            bCheckSum = (byte)(bCheckSum & 127);
            if (baResponse[3] != bCheckSum)
            {
                return false;
            }

            // Bytes 127, 0, 0 mark the end of the queue.
            if (baResponse[2] == 0 && baResponse[1] == 0 && baResponse[0] == 127)
            {
                return true; // No more event information
            }
            else if (baResponse[2] == 127 && baResponse[0] == 0)
            {
                eInfo.EOF = false;
                eInfo.SpecialMsg = baResponse[1];
            }
            else
            {
                eInfo.EOF = false;
                eInfo.Address = baResponse[0];
                eInfo.Loop = baResponse[1];
                byte nStatus = (byte)(baResponse[2] & 7);
                // Status 0 has no case and keeps the struct default, which is DeviceStatus.Normal
                // (value 0).
                switch (nStatus)
                {
                    case 7: eInfo.DevStatus = DeviceStatus.Normal; break;
                    case 6: eInfo.DevStatus = DeviceStatus.Isolated; break;
                    case 5: eInfo.DevStatus = DeviceStatus.Removed; break;
                    case 4: eInfo.DevStatus = DeviceStatus.Changed; break;
                    case 3: eInfo.DevStatus = DeviceStatus.Fire; break;
                    case 2: eInfo.DevStatus = DeviceStatus.PreAlarm; break;
                    case 1: eInfo.DevStatus = DeviceStatus.Fault; break;
                }

                this.TraceMsg(0, "Event Information Device - Loop = {0}, Address = {1} , Status = {2}", eInfo.Loop, eInfo.Address, eInfo.DevStatus);
            }

            return true;
        }

        private struct EventInfo
        {
            internal Boolean EOF;
            internal DeviceStatus DevStatus;
            internal int SpecialMsg;
            internal int Address;
            internal int Loop;
        }

        /// <summary>
        /// Full poll with command 193. Bytes 0 and 1 are the same as in the basic poll, bytes 2 to
        /// 5 are per-line LCD markers, and bytes 6 to 8 are lamp bitmaps.
        /// </summary>
        public bool UpdateFullInfo(bool bUpdateDisplay)
        {
            if (!this._conn.IsConnected)
            {
                return false;
            }

            byte[] baResponse = null;

            lock (this._lockConn)
            {
                byte[] baCmd = new byte[] { 193, (byte)this._nSystemNumber };
                if (!SendCommand(baCmd, out baResponse, true, 12))
                {
                    return false;
                }
                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
            }

            if (baResponse == null || baResponse.Length < 2)
            {
                return false;
            }

            if (bUpdateDisplay && baResponse.Length >= 7)
            {
                int nLines = baResponse.Length - 2;
                for (byte i = 0; i < Math.Min(4, nLines); i++)
                {
                    // Marker 127 means the line is unchanged, but only once the buffer has been
                    // filled after a connect. Before that, the line is fetched. Marker 0 means
                    // blank and 1 means dashes.
                    if (this._bLCDInit && baResponse[2 + i] == 127)
                    {
                        continue;
                    }
                    else if (baResponse[2 + i] == 0)
                    {
                        this._aLCDText[i] = Enumerable.Repeat(' ', 40).ToArray();
                    }
                    else if (baResponse[2 + i] == 1)
                    {
                        this._aLCDText[i] = Enumerable.Repeat('-', 40).ToArray();
                    }
                    else
                    {
                        // Fetches one LCD line: 40 characters followed by a checksum byte, which
                        // is skipped.
                        byte[] baCmd = new byte[] { 247, (byte)this._nSystemNumber, (byte)i };
                        byte[] baLine = null;
                        lock (this._lockConn)
                        {
                            if (!SendCommand(baCmd, out baLine, true, 41))
                            {
                                return false;
                            }
                        }
                        if (baLine == null)
                        {
                            continue;
                        }

                        for (int j = 0; j < Math.Min(40, baLine.Length - 1); j++) //last byte is checksum
                        {
                            // Codes 0 to 7 are display glyphs: 0 block, 1 to 4 arrows, 6
                            // hourglass, and 5 and 7 blank. Every other byte is taken as a
                            // character code.
                            if (baLine[j] == 0)
                            {
                                this._aLCDText[i][j] = '█';
                            }
                            else if (baLine[j] == 1)
                            {
                                this._aLCDText[i][j] = '⏶';
                            }
                            else if (baLine[j] == 2)
                            {
                                this._aLCDText[i][j] = '⏷';
                            }
                            else if (baLine[j] == 3)
                            {
                                this._aLCDText[i][j] = '⏴';
                            }
                            else if (baLine[j] == 4)
                            {
                                this._aLCDText[i][j] = '⏵';
                            }
                            else if (baLine[j] == 6)
                            {
                                this._aLCDText[i][j] = '⌛';
                            }
                            else if (baLine[j] == 5 || baLine[j] == 7)
                            {
                                this._aLCDText[i][j] = ' ';
                            }
                            else
                            {
                                this._aLCDText[i][j] = (char)baLine[j];
                            }
                        }
                    }
                }
                // Only after the first full read may marker 127 skip a line.
                if (!this._bLCDInit)
                {
                    this._bLCDInit = true;
                }
            }

            lock(this._dicPanel)
            {
                Boolean bChanges = false;
                Boolean bResetEvent = false;
                Boolean bDevicesEvent = false;
                this.CheckForEventInformation(baResponse, ref bResetEvent, ref bDevicesEvent);

                foreach (var item in this._dicPanel)
                {
                    this.ParseBasicInfo(item.Value, baResponse, bDevicesEvent, false, ref bChanges);

                    if (bResetEvent)
                    {
                        if (item.Value.Fire.Status || item.Value.Fault.Status || item.Value.PreAlarm.Status || item.Value.Test.Status)
                        {
                            EventPanel evPan = new EventPanel();
                            evPan.SystemId = this._nSystemId;
                            evPan.EventSourceType = EventSourceType.Panel;
                            evPan.PanelId = item.Value.PanelId;
                            evPan.PanTypeValid = false;
                            evPan.MessageId = 0;
                            evPan.Status = (PanelStatus)(this._conn.IsConnected ? PanelStatus.Normal : PanelStatus.NoConnection);

                            if (this.OnEventElement != null)
                            {
                                this.OnEventElement.Invoke(evPan);
                            }
                        }

                        item.Value.Reset();
                    }

                    // One display buffer is copied into every panel of the system.
                    Array.Copy(this._aLCDText[0], item.Value.LCDText[0], 40);
                    Array.Copy(this._aLCDText[1], item.Value.LCDText[1], 40);
                    Array.Copy(this._aLCDText[2], item.Value.LCDText[2], 40);
                    Array.Copy(this._aLCDText[3], item.Value.LCDText[3], 40);

                    // ParseLedStatus needs at least 10 bytes and returns early at exactly 9.
                    if (baResponse.Length >= 9)
                    {
                        ParseLedStatus(item.Value, baResponse);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Byte 6 holds single lamps. For the queue lamps, 1 means the bit is set in both byte 7
        /// and byte 8, and 2 means it is set in only one of them.
        /// </summary>
        void ParseLedStatus(QUANOMEXPanel panel, byte[] baResponse)
        {
            if (baResponse.Length <= 9)
            {
                return;
            }

            panel.LedFireBrigadeAck = ((baResponse[6] & 1) > 0) ? 1 : 0;
            panel.LedAlarmSilence = ((baResponse[6] & 2) > 0) ? 1 : 0;
            panel.LedAlarmFault = ((baResponse[6] & 4) > 0) ? 1 : 0;
            panel.LedDisableAuxiliary = ((baResponse[6] & 8) > 0) ? 1 : 0;
            panel.LedDisableSounders = ((baResponse[6] & 16) > 0) ? 1 : 0;
            panel.LedDisableSelectedDetectors = ((baResponse[6] & 32) > 0) ? 1 : 0;
            panel.LedDelaysActive = ((baResponse[6] & 64) > 0) ? 1 : 0;

            // Fire, fault and system-on use 2 when only byte 7 is set. Test and disabled use 2
            // when only byte 8 is set.
            if ((baResponse[7] & 1) > 0 && (baResponse[8] & 1) > 0) { panel.LedFireQueue = 1; }
            else if ((baResponse[7] & 1) > 0) { panel.LedFireQueue = 2; }
            else { panel.LedFireQueue = 0; }

            if ((baResponse[7] & 2) > 0 && (baResponse[8] & 2) > 0) { panel.LedFaultQueue = 1; }
            else if ((baResponse[7] & 2) > 0) { panel.LedFaultQueue = 2; }
            else { panel.LedFaultQueue = 0; }

            if ((baResponse[7] & 4) > 0 && (baResponse[8] & 4) > 0) { panel.LedSystemOn = 1; }
            else if ((baResponse[7] & 4) > 0) { panel.LedSystemOn = 2; }
            else { panel.LedSystemOn = 0; }

            if ((baResponse[7] & 8) > 0 && (baResponse[8] & 8) > 0) { panel.LedTestQueue = 1; }
            else if ((baResponse[8] & 8) > 0) { panel.LedTestQueue = 2; }
            else { panel.LedTestQueue = 0; }

            if ((baResponse[7] & 16) > 0 && (baResponse[8] & 16) > 0) { panel.LedDisabledQueue = 1; }
            else if ((baResponse[8] & 16) > 0) { panel.LedDisabledQueue = 2; }
            else { panel.LedDisabledQueue = 0; }

            if ((baResponse[8] & 32) > 0)
            {
                panel.LedSupplyFault = 1;
            }
            else
            {
                panel.LedSupplyFault = 0;
            }

            if ((baResponse[8] & 64) > 0)
            {
                panel.LedSpare = 1;
            }
            else
            {
                panel.LedSpare = 0;
            }
        }

        /// <summary>
        /// Runs until StopPolling clears _bThreadPollRun or a poll fails. A failure exits the loop
        /// after restarting the connection. A new thread starts only through the Connected or
        /// Reconnected event.
        /// </summary>
        void PollingWorkThread()
        {
            this._bThreadPollRunning = true;
            DateTime dtLastPanelPoll = DateTime.MinValue;
            DateTime dtLastFullPanelPoll = DateTime.MinValue;
            bool bDeviceStatPollActivated = false;
            bool bSuccessfulUpdate = true;
            bool bChangesDetected = false;
            bool bConnectionEstablished = false;
            bool bFirstPanelPoll = true;
            bool bRestartScanDevices = true;


            while (this._bThreadPollRun)
            {
                // The 25 ms tick bounds how long StopPolling waits and sets the loop's timing
                // resolution.
                Thread.Sleep(25);
                try
                {
                    if (!this._conn.IsConnected)
                    {
                        // Connection loss is reported only once per established session.
                        if (bConnectionEstablished)
                        {
                            bFirstPanelPoll = true;
                            this._bDataConnectionEstablished = false;
                            this._dtLastConnectionLost = DateTime.Now;
                            if (this.OnEventConnection != null)
                            {
                                this.OnEventConnection.Invoke(this, QUANOMEXSystemConn.EventConnectionType.ConnetionLost);
                            }
                            bConnectionEstablished = false;
                            bRestartScanDevices = false;
                        }
                        if (bDeviceStatPollActivated)
                        {
                            bDeviceStatPollActivated = false;
                        }
                        continue;
                    }

                    // Devices scanning stops if are no panels on config
                    if (this._dicPanel.Count == 0 )
                    {
                        continue;
                    }


                    if (this._nPollingPanelStatus > 0)
                    {
                        // With display updates on, panels are polled every 250 ms with a full poll
                        // each time. Otherwise they use PollingPanelStatus, with a full poll at
                        // least every 60 s or after changes.
                        if ((DateTime.Now - dtLastPanelPoll).TotalMilliseconds >= ((this._bPanelDisplayUpdate) ? 250 : this._nPollingPanelStatus))
                        {
                            if (this._bPanelDisplayUpdate || (DateTime.Now - dtLastFullPanelPoll).TotalSeconds > 60)
                            {
                                bSuccessfulUpdate = this.UpdateFullInfo(true);
                                if (!bRestartScanDevices && bSuccessfulUpdate)
                                {
                                    bRestartScanDevices = true;
                                }
                                dtLastFullPanelPoll = DateTime.Now;
                            }
                            else if (bChangesDetected)
                            {
                                bSuccessfulUpdate = this.UpdateFullInfo(false);
                                bChangesDetected = false;
                            }
                            else
                            {
                                bSuccessfulUpdate = this.UpdateBasicInfo(bFirstPanelPoll, ref bChangesDetected);
                                if (bFirstPanelPoll) { bFirstPanelPoll = false; }
                            }

                            dtLastPanelPoll = DateTime.Now;

                            // After a failure the connection is restarted and the loop exits. If
                            // no full poll had succeeded yet, ConnectedButNoReply is reported;
                            // otherwise ConnetionLost is reported.
                            if (!bSuccessfulUpdate)
                            {
                                this.TraceMsg(0, "QUANOMEXSystemMan.PollingWorkThread - Closing connection with system: " + this._nSystemNumber.ToString());
                                this._conn.RestartConnection();
                                this._bDataConnectionEstablished = false;
                                if (!bRestartScanDevices)
                                {
                                    if (this.OnEventConnection != null)
                                    {
                                        this.OnEventConnection.Invoke(this, QUANOMEXSystemConn.EventConnectionType.ConnectedButNoReply);
                                    }
                                }
                                else if (this.OnEventConnection != null)
                                {
                                    this.OnEventConnection.Invoke(this, QUANOMEXSystemConn.EventConnectionType.ConnetionLost);
                                }
                                bConnectionEstablished = false;
                                bRestartScanDevices = false;
                                break;
                            }
                            else if (!bConnectionEstablished)
                            {
                                this._bDataConnectionEstablished = true;
                                if (this.OnEventConnection != null)
                                {
                                    this.OnEventConnection.Invoke(this, QUANOMEXSystemConn.EventConnectionType.Connected);
                                }
                                bConnectionEstablished = true;
                            }
                        }
                    }

                    // Device scanning waits 120 s after each connect, and 10 s after the first
                    // panel's reset flag was set.
                    if ((DateTime.Now - this._dtLastConnectionEstablished).TotalSeconds < 120)
                    {
                        continue;
                    }

                    QUANOMEXPanel panelMaster = this._dicPanel.First().Value;
                    if (panelMaster.Reseted.Status)
                    {
                        if ((DateTime.Now - panelMaster.Reseted.LastChange).TotalSeconds < 10)
                        {
                            continue;
                        }
                    }


                    if(this._bThreadScanDevicesRunning)
                    {
                        continue;
                    }

                    // A scan starts once per session, and again after a reset. The running flag is
                    // set before the thread starts so the next tick cannot start a second scan.
                    if (!bDeviceStatPollActivated || panelMaster.Reseted.Status)
                    {
                        panelMaster.Reseted.Status = false;
                        bDeviceStatPollActivated = true;

                        this._bThreadScanDevicesRunning = true;
                        Thread th = new Thread( () => {this.ScanDevicesWorkThread(true);} );
                        th.Start();
                    }
                }
                catch (Exception x)
                {
                    this.TraceMsg(2, "QUANOMEXSystemMan.PollingWorkThread - Exception: " + x.Message );
                }
            }
            this._bThreadPollRunning = false;
        }

        /// <summary>
        /// Returns true when the thread is already running. This relies on _bThreadPollRunning,
        /// which the new thread sets only once it starts running.
        /// </summary>
        Boolean StartPolling()
        {
            if (this._bThreadPollRunning)
            {
                return true;
            }
            this._bThreadPollRun = true;
            try
            {
                ThreadStart tstartConnectionThread = new ThreadStart(this.PollingWorkThread);
                Thread thMasterComm = new Thread(tstartConnectionThread);
                thMasterComm.Start();
            }
            catch(System.Exception x)
            {
                this.TraceMsg(2, "QUANOMEXSystemMan.StartPolling - Exception: " + x.Message);
                return false;
            }
            return true;
        }

        void StopPolling()
        {
            this._bThreadPollRun = false;
            while (this._bThreadPollRunning)
            {
                Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Scans every configured device. On loops with any active flag, each device's info is
        /// read. Elsewhere only devices with a non-Normal stored status are rechecked, using their
        /// last AV. Unfitted or unrecognised devices are always read.
        /// </summary>
        void ScanDevicesWorkThread(bool bRetrieveDeviceStatus)
        {
            this._bThreadScanDevicesRunning = true;
            this.TraceMsg(0, "QUANOMEXSystemMan.ScanDeviceStatus(" + bRetrieveDeviceStatus.ToString() + ") - Started in system: " + this._nSystemNumber.ToString());

            int nNewAnalogValue = 0;
            Boolean bIsolateStatus = false;
            DeviceType newDevType = DeviceType.Unrecognised;
            int nDevMake = 0;

            try
            {
                foreach (QUANOMEXPanel panel in GetAllPanels())
                {
                    if (!this._bThreadPollRun || !this._conn.IsConnected)
                    {
                        break;
                    }

                    List<QUANOMEXPanel.DeviceData> avDeviceData = panel.GetDevicesData();

                    // One device per loop, used to query the status of each loop
                    List<QUANOMEXPanel.DeviceData> avDeviceDataLoops = avDeviceData.GroupBy(e => e.Loop).Select(grp => grp.First()).ToList();
                    List<int> anNoFireOrFaultLoops = new List<int>();
                    foreach(QUANOMEXPanel.DeviceData ddLoopTest in avDeviceDataLoops)
                    {
                        bool bFault = false;
                        bool bPreAlarm = false;
                        bool bFire = false;
                        bool bDisabled = false;

                        if(!this.GetLoopStatus(panel.PanelId, ddLoopTest.Loop, ref bFault, ref bPreAlarm, ref bFire, ref bDisabled))
                        {
                            this.TraceMsg(0, "GetLoopStatus({0},{1}) failed!", panel.PanelId, ddLoopTest.Loop);
                        }

                        // Loops with any active flag go into anNoFireOrFaultLoops. A failed loop
                        // query leaves all flags false, so that loop counts as quiet.
                        if(bFault || bPreAlarm || bFire || bDisabled)
                        {
                            anNoFireOrFaultLoops.Add(ddLoopTest.Loop);
                        }
                    }

                    foreach (QUANOMEXPanel.DeviceData ddTest in avDeviceData)
                    {
                        if (!this._bThreadPollRun || !this._conn.IsConnected)
                        {
                            break;
                        }

                        QUANOMEXPanel.DeviceData dd = ddTest;

                        if (anNoFireOrFaultLoops.Contains(dd.Loop) || dd.DevType == DeviceType.NotFitted || dd.DevType == DeviceType.Unrecognised)
                        {
                            if (!this.GetDeviceInfo(panel.PanelId, dd.Loop, dd.Address, ref nNewAnalogValue, ref bIsolateStatus, ref newDevType, ref nDevMake))
                            {
                                continue;
                            }
                        }
                        else if (dd.DevStatus == DeviceStatus.Normal)
                        {
                            // Devices in normal state on loops without active status are not queried.
                            continue;
                        }
                        else
                        {
                            nNewAnalogValue = dd.LastAV;
                            bIsolateStatus = false;
                            newDevType = dd.DevType;
                        }


                        EventDevice ev = new EventDevice();
                        ev.SystemId = this._nSystemId;

                        ev.DevTypeValid = false;
                        ev.DevStatusValid = false;
                        // The detected type is stored and logged only. DevTypeValid stays false,
                        // so a type change alone raises no event.
                        if (newDevType != dd.DevType && newDevType != DeviceType.Unrecognised)
                        {
                            this.TraceMsg(0, string.Format("EventInfo: Loop: {0}  Address: {1}  type expected: {2}, detected: {3}", dd.Loop, dd.Address, dd.DevType, newDevType));
                            dd.DevTypeDetected = newDevType;
                            panel.UpdateDetectedDeviceType(dd.Id, dd.DevTypeDetected);
                        }

                        
                        dd.LastAV = nNewAnalogValue;
                        panel.UpdateDeviceAV(dd.Id, nNewAnalogValue);

                        if (bIsolateStatus && dd.DevStatus != DeviceStatus.Isolated)
                        {
                            dd.DevStatus = DeviceStatus.Isolated;
                            panel.UpdateDeviceStatus(dd.Id, DeviceStatus.Isolated);
                            ev.Status = dd.DevStatus;
                            ev.DevStatusValid = true;
                        }
                        else if (bRetrieveDeviceStatus || (!bIsolateStatus && dd.DevStatus == DeviceStatus.Isolated))
                        {
                            if (!this._bThreadPollRun || !this._conn.IsConnected)
                            {
                                break;
                            }

                            DeviceStatus newDevStat = DeviceStatus.Unknown;
                            if (this.GetDeviceStatus(panel.PanelId, dd.Loop, dd.Address, ref newDevStat))
                            {
                                if (newDevStat != dd.DevStatus)
                                {
                                    dd.DevStatus = newDevStat;
                                    panel.UpdateDeviceStatus(dd.Id, dd.DevStatus);
                                    ev.Status = dd.DevStatus;
                                    ev.DevStatusValid = true;
                                }
                            }
                        }
                        this.TraceMsg(0, "EventInfo: Loop: " + dd.Loop + "  Address: " + dd.Address + "  Status: " + dd.DevStatus + "  AV: " + dd.LastAV);

                        if (ev.DevTypeValid || ev.DevStatusValid)
                        {
                            ev.EventSourceType = EventSourceType.Device;
                            ev.PanelId = panel.PanelId;
                            ev.DeviceId = dd.Id;

                            if (this.OnEventElement != null)
                            {
                                this.OnEventElement.Invoke(ev);
                            }
                        }
                    }
                }
            }
            catch (System.Exception x)
            {
                System.Diagnostics.Trace.WriteLine("QUANOMEXSystemMan.ScanDeviceStatus - Exception: " + x.Message);
            }
            this.TraceMsg(0, "QUANOMEXSystemMan.ScanDeviceStatus - Finish in system: " + this._nSystemNumber.ToString());
            // The clear flag and the completion event come after the catch, so they happen even
            // when the scan throws.
            this._dtLastScanDevicesPoll = DateTime.Now;
            this._bThreadScanDevicesRunning = false;

            if (this.OnEventDeviceScanCompleted != null)
            {
                this.OnEventDeviceScanCompleted.Invoke(this);
            }
        }

        /// <summary>
        /// Appends the 7-bit checksum: for {198, 1}, 70 + 1 = 71. It retries up to MessageTries
        /// times only when the send itself fails. A reply of the wrong length is logged but still
        /// returns true, so callers must check the length. With MessageTries 0 it always returns
        /// false.
        /// </summary>
        bool SendCommand(byte[] baCmd, out byte[] baResponse, bool bExpectAnswer, int nExpectedLength)
        {
            baResponse = null;

            if (!this._conn.IsConnected)
            {
                return false;
            }
            
            // Callers already hold _lockConn; the Monitor lock is re-entrant, so locking again
            // here does not block.
            lock (this._lockConn)
            {
                byte bCheckSumTx = 0;
                foreach (byte b in baCmd)
                {
                    bCheckSumTx += (byte)(b & 127);
                }
                bCheckSumTx = (byte)(bCheckSumTx & 127);

                byte[] baFull = new byte[baCmd.Length + 1];
                baCmd.CopyTo(baFull, 0);
                baFull[baCmd.Length] = bCheckSumTx;

                for (int i = 1; i <= this._nMessageTries; i++)
                {
                    if (this._conn.SendMessage(baFull, out baResponse, bExpectAnswer, nExpectedLength))
                    {
                        if (bExpectAnswer) 
                        {
                            if (baResponse == null || baResponse.Length != nExpectedLength)
                            {
                                this.TraceData(BitConverter.ToString(baCmd), baResponse != null ? BitConverter.ToString(baResponse) : "<null>");
                                this.TraceMsg(0, "QUANOMEXSystemMan.SendCommand - Unexpected number of bytes received as answer, sent: {0}, expecting: {1} bytes, received: {2}, retrying...", BitConverter.ToString(baCmd), nExpectedLength, (baResponse == null) ? "<null>" : BitConverter.ToString(baResponse));
                            }
                        }
                        return true;
                    }
                }

                return false;
            }
        }


        /// <summary>
        /// Connected and Reconnected clear the display buffers, restart the 120 s scan delay and
        /// start polling. ConnetionLost stops polling. Only UnableToConnect is forwarded to
        /// subscribers.
        /// </summary>
        void EventConnection(QUANOMEXSystemConn system, QUANOMEXSystemConn.EventConnectionType ev)
        {
            try
            {
                if (ev == QUANOMEXSystemConn.EventConnectionType.Connected || ev == QUANOMEXSystemConn.EventConnectionType.Reconnected)
                {
                    Array.Clear(this._aLCDText[0], 0, 40);
                    Array.Clear(this._aLCDText[1], 0, 40);
                    Array.Clear(this._aLCDText[2], 0, 40);
                    Array.Clear(this._aLCDText[3], 0, 40);
                    this._dtLastConnectionEstablished = System.DateTime.Now;
                    this._bLCDInit = false;

                    this.StartPolling();
                }
                else if (ev == QUANOMEXSystemConn.EventConnectionType.ConnetionLost)
                {
                    this.StopPolling();
                }
                else if (ev == QUANOMEXSystemConn.EventConnectionType.UnableToConnect)
                {
                    if (this.OnEventConnection != null)
                    {
                        this.OnEventConnection.Invoke(this, ev);
                    }
                }
            }
            catch (Exception x)
            {
                this.TraceMsg(2, "SrvPanel.EventConnection: Exception " + x.Message);
            }
        }


        QUANOMEXSystemConn _conn;
        bool _bDataConnectionEstablished;
        bool _bLCDInit;
        DateTime _dtLastConnectionLost = DateTime.Now;
        DateTime _dtLastConnectionEstablished = DateTime.Now;
        long _nSystemId;
        char[][] _aLCDText = new char[4][];
        int _nSystemNumber;

        bool _bPanelDisplayUpdate;

        int _nLoopsPerPanel;
        /// <summary>
        /// Panel poll interval in ms. 0 or less disables panel polling.
        /// </summary>
        int _nPollingPanelStatus = 2500;
        int _nPollingDeviceStatus = 120;
        /// <summary>
        /// Number of send attempts per command in SendCommand.
        /// </summary>
        int _nMessageTries = 3;

        bool _bThreadPollRunning;
        bool _bThreadPollRun;

        DateTime _dtLastScanDevicesPoll = DateTime.Now;
        bool _bThreadScanDevicesRunning;

        DateTime _dtLastCommandSent = DateTime.Now;
        int _nWaitBetweenCommands = 0;

        Object _lockConn = new Object();
        Dictionary<long, QUANOMEXPanel> _dicPanel = new Dictionary<long, QUANOMEXPanel>();
    }
}
