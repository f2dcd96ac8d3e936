/*
 * Holds the in-memory state of one panel: LED values, four LCD text rows, timestamped status flags
 * and a table of loop devices keyed by device Id. The device table is a dictionary of DeviceData
 * structs, and every access locks on the dictionary itself. Because the entries are value types,
 * each update copies an entry out, changes the copy and writes it back while still holding the
 * lock. AddDevice fills the table, the Update methods change one part of an existing entry, and
 * the Get methods return copies or lists built under the lock. Reset clears the display state,
 * sets every device back to Normal and clears the flags, while marking Reseted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallator.QUANOMEX.OWLSrv
{
    class QUANOMEXPanel
    {
        /// <summary>
        /// A flag paired with the time it was last assigned. Setting Status also sets LastChange to
        /// local time, even when the value does not change. The panel holds these as fields, so an
        /// assignment like Fire.Status = true changes the stored copy. Through a property or a
        /// local variable, the change would only reach a copy.
        /// </summary>
        public struct BoolStatus
        {
            private bool bStatus;

            public bool Status
            {
                get 
                {
                    return bStatus; 
                }
                set
                {
                    bStatus = value;
                    LastChange = DateTime.Now;
                }
            }

            public DateTime LastChange;


            /// <summary>
            /// Takes the timestamp from the caller, so a flag can start with a chosen time instead
            /// of the moment it is assigned.
            /// </summary>
            public BoolStatus(bool bVal, DateTime dt)
            {
                bStatus = bVal;
                LastChange = dt;
            }
        }

        /// <summary>
        /// Holds one value per zone, indexes 0 to 31; Reset zeroes all 32 entries.
        /// </summary>
        public int[] LedZoneFire = new int[32];
        public int LedFireBrigadeAck;
        public int LedAlarmSilence;
        public int LedAlarmFault;
        public int LedDisableAuxiliary;
        public int LedDisableSounders;
        public int LedDisableSelectedDetectors;
        public int LedDelaysActive;
        public int LedFireQueue;
        public int LedFaultQueue;
        public int LedSystemOn;
        public int LedTestQueue;
        public int LedDisabledQueue;
        public int LedSupplyFault;
        public int LedSpare;
        /// <summary>
        /// Each flag starts false, stamped with the time the panel object is built.
        /// </summary>
        public BoolStatus SoundAlarmsOn = new BoolStatus(false, DateTime.Now);
        public BoolStatus Disabled = new BoolStatus(false, DateTime.Now);
        public BoolStatus Test = new BoolStatus(false, DateTime.Now);
        public BoolStatus Fire = new BoolStatus(false, DateTime.Now);
        public BoolStatus PreAlarm = new BoolStatus(false, DateTime.Now);
        public BoolStatus Fault = new BoolStatus(false, DateTime.Now);
        public BoolStatus Reseted = new BoolStatus(false, DateTime.Now);

        public int PanelNumber;

        public QUANOMEXSystemMan.PanelType Type;

        public bool LCDInit;
        /// <summary>
        /// The constructor creates four rows of 40 characters; Reset fills them with '\0' and
        /// clears LCDInit.
        /// </summary>
        public char[][] LCDText = new char[4][];       

        public QUANOMEXPanel()
        {
            LCDText[0] = new char[40];
            LCDText[1] = new char[40];
            LCDText[2] = new char[40];
            LCDText[3] = new char[40];
        }

        public void Reset()
        {
            // Reseted is the only flag set to true here, and nothing in this class sets it back to
            // false.
            Reseted.Status = true;

            LCDInit = false;
            Array.Clear(LCDText[0], 0, 40);
            Array.Clear(LCDText[1], 0, 40);
            Array.Clear(LCDText[2], 0, 40);
            Array.Clear(LCDText[3], 0, 40);

            LedFireBrigadeAck = 0;
            LedAlarmSilence = 0;
            LedAlarmFault = 0;
            LedDisableAuxiliary = 0;
            LedDisableSounders = 0;
            LedDisableSelectedDetectors = 0;
            LedDelaysActive = 0;
            LedFireQueue = 0;
            LedFaultQueue = 0;
            LedSystemOn = 0;
            LedTestQueue = 0;
            LedDisabledQueue = 0;
            LedSupplyFault = 0;
            LedSpare = 0;
            Array.Clear(LedZoneFire, 0, 32);

            // The keys are copied into a list because the loop writes entries back into the same
            // dictionary, and changing a dictionary while enumerating its own Keys can invalidate
            // that enumerator.
            lock (_dicelDataById)
            {
                foreach (long nDevId in new List<long>(_dicelDataById.Keys))
                {
                    // dd is a copy of the stored struct, so the new status counts only after it is
                    // assigned back to the dictionary. LastStatusChange is left as it was.
                    QUANOMEXPanel.DeviceData dd = _dicelDataById[nDevId];
                    dd.DevStatus = QUANOMEXSystemMan.DeviceStatus.Normal;
                    _dicelDataById[nDevId] = dd;
                }
            }

            SoundAlarmsOn.Status = false;
            Disabled.Status = false;
            Test.Status = false;
            Fire.Status = false;
            PreAlarm.Status = false;
            Fault.Status = false;
        }

        public long PanelId;
        /// <summary>
        /// Scans every device in order and returns the Id of the first one whose loop and address
        /// both match. Returns 0 when no device matches.
        /// </summary>
        public long GetDeviceId(int nloop, int nAddress)
        {
            lock (_dicelDataById)
            {
                foreach (KeyValuePair<long, DeviceData> pair in _dicelDataById)
                {
                    if (pair.Value.Loop == nloop && pair.Value.Address == nAddress)
                    {
                        return pair.Key;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Stores the entry with the indexer, so an existing device with the same Id is replaced
        /// instead of raising an error. A new entry starts with detected type Unknown, ValidStatus
        /// false, AV 0 and both timestamps set to now.
        /// </summary>
        public void AddDevice(QUANOMEXSystemMan.DeviceType type, long nId, long nZoneId, int nLoop, int nAddress, QUANOMEXSystemMan.DeviceStatus deviceStatus = QUANOMEXSystemMan.DeviceStatus.Normal)
        {
            DeviceData devData = new DeviceData();
            devData.Id = nId;
            devData.ZoneId = nZoneId;
            devData.Loop = nLoop;
            devData.Address = nAddress;
            devData.DevType = type;
            devData.DevTypeDetected = QUANOMEXSystemMan.DeviceType.Unknown;
            devData.ValidStatus = false;
            devData.DevStatus = deviceStatus;
            devData.LastStatusChange = DateTime.Now;
            devData.LastAV = 0;
            devData.LastAVRead = DateTime.Now;

            lock (_dicelDataById)
            {
                _dicelDataById[devData.Id] = devData;
            }
        }

        public void RemoveDevice(long nId)
        {
            lock (_dicelDataById)
            {
                _dicelDataById.Remove(nId);
            }            
        }

        /// <summary>
        /// ToList runs inside the lock, so the caller gets a snapshot it can iterate without
        /// holding the lock.
        /// </summary>
        public List<long> GetDevices()
        {
            lock (_dicelDataById)
            {
                return _dicelDataById.Keys.ToList();
            }            
        }

        /// <summary>
        /// A value type: the copies that GetDevicesData and GetDeviceStatus return do not follow
        /// later updates to the table.
        /// </summary>
        public struct DeviceData
        {
            public long   Id;
            public long   ZoneId;
            public int    Loop;
            public int    Address;
            public QUANOMEXSystemMan.DeviceType   DevType;
            public QUANOMEXSystemMan.DeviceType DevTypeDetected;
            public bool   ValidStatus;
            public QUANOMEXSystemMan.DeviceStatus DevStatus;
            public DateTime LastStatusChange;
            public int    LastAV;
            public DateTime LastAVRead;
        }

       

       

        /// <summary>
        /// Snapshot of all entries, taken under the lock like GetDevices.
        /// </summary>
        public List<DeviceData> GetDevicesData()
        {
            lock (_dicelDataById)
            {
                return _dicelDataById.Values.ToList();
            }            
        }

        private Dictionary<long, QUANOMEXPanel.DeviceData> _dicelDataById = new Dictionary<long, QUANOMEXPanel.DeviceData>();

        /// <summary>
        /// Looks up the entry, changes the copy and writes it back. Returns false and adds nothing
        /// when the Id is absent. For example, UpdateDeviceStatus(5, Fire) with no device 5 leaves
        /// the table unchanged and returns false.
        /// </summary>
        public bool UpdateDeviceStatus(long nId, QUANOMEXSystemMan.DeviceStatus devStatus)
        {
            QUANOMEXPanel.DeviceData dd;
            lock (_dicelDataById)
            {
                if (!_dicelDataById.TryGetValue(nId, out dd))
                {
                    return false;
                }                

                dd.DevStatus = devStatus;
                dd.LastStatusChange = DateTime.Now;

                _dicelDataById[nId] = dd;
            }

            return true;
        }

        /// <summary>
        /// Same copy-and-write-back pattern; records the value together with the time it was read.
        /// </summary>
        public bool UpdateDeviceAV(long nId, int nVal)
        {
            QUANOMEXPanel.DeviceData dd;
            lock (_dicelDataById)
            {
                if (!_dicelDataById.TryGetValue(nId, out dd))
                {
                    return false;
                }

                dd.LastAV = nVal;
                dd.LastAVRead = DateTime.Now;

                _dicelDataById[nId] = dd;
            }

            return true;
        }

        /// <summary>
        /// Changes only the configured type; no timestamp is touched.
        /// </summary>
        public bool UpdateDeviceType(long nId, QUANOMEXSystemMan.DeviceType devType)
        {
            QUANOMEXPanel.DeviceData dd;
            lock (_dicelDataById)
            {
                if (!_dicelDataById.TryGetValue(nId, out dd))
                {
                    return false;
                }

                dd.DevType = devType;

                _dicelDataById[nId] = dd;
            }

            return true;
        }

        /// <summary>
        /// Sets the detected type, which AddDevice starts as Unknown, and leaves the configured
        /// DevType alone.
        /// </summary>
        public bool UpdateDetectedDeviceType(long nId, QUANOMEXSystemMan.DeviceType devType)
        {
            QUANOMEXPanel.DeviceData dd;
            lock (_dicelDataById)
            {
                if (!_dicelDataById.TryGetValue(nId, out dd))
                {
                    return false;
                }

                dd.DevTypeDetected = devType;

                _dicelDataById[nId] = dd;
            }

            return true;
        }

        /// <summary>
        /// On a miss, TryGetValue sets devData to its default, so the caller gets an empty struct
        /// together with false.
        /// </summary>
        public bool GetDeviceStatus(long nId, out QUANOMEXPanel.DeviceData devData)
        {
            devData = new DeviceData();
            lock (_dicelDataById)
            {
                if (!_dicelDataById.TryGetValue(nId, out devData))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Empties the caller's list first. Without filters it returns every device. With filters,
        /// a device is added when its status matches any enabled group. For example, with only
        /// bFilterFault set, a Removed device is included and a Fire device is not. With filters on
        /// but all three groups off, the list ends up empty.
        /// </summary>
        public void GetDevicesStatus(bool bUseFilters, bool bFilterAlarm, bool bFilterFault, bool bFilterDisabled, ref List<DeviceData> lDeviceData)
        {
            lDeviceData.Clear();

            // Iterates a copy of the keys, so the loop enumerates the Ids as they were when it
            // started. The lock keeps other threads from adding or removing devices meanwhile.
            lock (_dicelDataById)
            foreach (long nDevId in new List<long>(_dicelDataById.Keys))
            {
                if (!bUseFilters)
                {
                    lDeviceData.Add(_dicelDataById[nDevId]);
                    continue;
                }
                else
                {
                    // Each continue moves on once a device is added, so a device appears at most
                    // once.
                    if (bFilterAlarm)
                    {
                        if (_dicelDataById[nDevId].DevStatus == QUANOMEXSystemMan.DeviceStatus.PreAlarm ||
                            _dicelDataById[nDevId].DevStatus == QUANOMEXSystemMan.DeviceStatus.Fire
                            )
                        {
                            lDeviceData.Add(_dicelDataById[nDevId]);
                            continue;
                        }
                    }

                    // Removed, Initialising and Changed count as faults for this filter.
                    if (bFilterFault)
                    {
                        if (_dicelDataById[nDevId].DevStatus == QUANOMEXSystemMan.DeviceStatus.Fault ||
                            _dicelDataById[nDevId].DevStatus == QUANOMEXSystemMan.DeviceStatus.Removed ||
                            _dicelDataById[nDevId].DevStatus == QUANOMEXSystemMan.DeviceStatus.Initialising ||
                            _dicelDataById[nDevId].DevStatus == QUANOMEXSystemMan.DeviceStatus.Changed
                            )
                        {
                            lDeviceData.Add(_dicelDataById[nDevId]);
                            continue;
                        }
                    }

                    if (bFilterDisabled)
                    {
                        if (_dicelDataById[nDevId].DevStatus == QUANOMEXSystemMan.DeviceStatus.Isolated)
                        {
                            lDeviceData.Add(_dicelDataById[nDevId]);
                            continue;
                        }
                    }
                }
            }
        }
    }
}
