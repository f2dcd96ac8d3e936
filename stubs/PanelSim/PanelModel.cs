// Stand-in for a fire panel device: the state of each simulated system and the replies built
// from it. Every member is used under PanelModel.Lock.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PanelSim
{
    class SimDevice
    {
        public int Loop;
        public int Address;
        public int Type;
        public int Make;
        public int AV;
        public int Zone;
        public int Status;          // device status as command 227 reports it: 0 Normal, 1 Fault, 2 PreAlarm, 3 Fire, 5 Removed
        public bool Isolated;
        public string Description = "";
    }

    class SimSystem
    {
        public int Number;
        public int PanelType = 49;
        public SortedDictionary<int, SimDevice> Devices = new SortedDictionary<int, SimDevice>();
        public bool Sounding;
        public int Led6;
        public Queue<byte[]> Events = new Queue<byte[]>();
        public byte[] LastEvent;
        public byte[][] LCD = new byte[4][];
        public bool[] LCDDirty = new bool[] { true, true, true, true };

        public SimSystem(int nNumber)
        {
            this.Number = nNumber;
            for (int i = 0; i < 4; i++)
            {
                this.LCD[i] = Enumerable.Repeat((byte)' ', 40).ToArray();
            }
            PanelModel.SetText(this.LCD[0], "System " + nNumber + " Normal");
        }

        public static int Key(int nLoop, int nAddress)
        {
            return (nLoop << 8) | nAddress;
        }

        public SimDevice Find(int nLoop, int nAddress)
        {
            SimDevice dev = null;
            this.Devices.TryGetValue(Key(nLoop, nAddress), out dev);
            return dev;
        }

        /// <summary>
        /// Queues a 225 record [b0, b1, b2, checksum].
        /// </summary>
        public void Push(int b0, int b1, int b2)
        {
            byte[] baRec = new byte[] { (byte)b0, (byte)b1, (byte)b2, 0 };
            baRec[3] = PanelModel.CheckSum(baRec, 3);
            this.Events.Enqueue(baRec);
        }

        /// <summary>
        /// Sets a device status and queues its record; 225 codes are the 227 codes except Normal (7).
        /// </summary>
        public void SetStatus(SimDevice dev, int nStatus)
        {
            dev.Status = nStatus;
            if (nStatus == 3)
            {
                this.Sounding = true;
                this.Led6 &= ~2;
            }
            this.Push(dev.Address, dev.Loop, nStatus == 0 ? 7 : nStatus);
        }

        public void SetIsolated(SimDevice dev, bool bIsolated)
        {
            dev.Isolated = bIsolated;
            this.Push(dev.Address, dev.Loop, bIsolated ? 6 : 7);
        }

        /// <summary>
        /// Panel reset: devices back to Normal (isolation kept), alarms off, reset message 9 queued.
        /// </summary>
        public void Reset()
        {
            foreach (SimDevice dev in this.Devices.Values)
            {
                if (dev.Status != 0)
                {
                    this.SetStatus(dev, 0);
                }
            }
            this.Sounding = false;
            this.Led6 &= ~7;
            this.Push(0, 9, 127);
            for (int i = 0; i < 4; i++)
            {
                this.LCDDirty[i] = true;
            }
        }

        bool Any(Func<SimDevice, bool> fnTest)
        {
            return this.Devices.Values.Any(fnTest);
        }

        public byte StatusByte()
        {
            int nStatus = 0;
            if (this.Any(d => d.Status == 1 || d.Status == 5)) nStatus |= 0x01;
            if (this.Any(d => d.Status == 2)) nStatus |= 0x02;
            if (this.Any(d => d.Status == 3)) nStatus |= 0x04;
            if (this.Any(d => d.Isolated)) nStatus |= 0x10;
            if (this.Sounding) nStatus |= 0x20;
            if (this.Events.Count > 0) nStatus |= 0x40;
            return (byte)nStatus;
        }

        /// <summary>
        /// 193: [status, type, 4 LCD markers, led6, led7, led8, 0, 0, 0].
        /// </summary>
        public byte[] FullInfo()
        {
            byte bStatus = this.StatusByte();
            int nQueue = 0x04;                                  // SystemOn
            if ((bStatus & 0x04) != 0) nQueue |= 0x01;          // FireQueue
            if ((bStatus & 0x01) != 0) nQueue |= 0x02;          // FaultQueue
            if ((bStatus & 0x10) != 0) nQueue |= 0x10;          // DisabledQueue
            byte[] baReply = new byte[12];
            baReply[0] = bStatus;
            baReply[1] = (byte)this.PanelType;
            for (int i = 0; i < 4; i++)
            {
                baReply[2 + i] = (byte)(this.LCDDirty[i] ? 2 : 127);
            }
            baReply[6] = (byte)this.Led6;
            baReply[7] = (byte)nQueue;
            baReply[8] = (byte)nQueue;
            return baReply;
        }

        /// <summary>
        /// 228: fire bits of zones 1..32 in bytes 0-4, pre-alarm bits in bytes 5-9, 7 zones a byte.
        /// </summary>
        public byte[] ZoneLamps()
        {
            byte[] baReply = new byte[11];
            foreach (SimDevice dev in this.Devices.Values)
            {
                if (dev.Zone < 1 || dev.Zone > 32 || (dev.Status != 2 && dev.Status != 3))
                {
                    continue;
                }
                int nByte = (dev.Zone - 1) / 7 + (dev.Status == 2 ? 5 : 0);
                baReply[nByte] |= (byte)(1 << ((dev.Zone - 1) % 7));
            }
            return baReply;
        }

        public byte LoopStatus(int nLoop)
        {
            int nBits = 0;
            foreach (SimDevice dev in this.Devices.Values.Where(d => d.Loop == nLoop))
            {
                if (dev.Status == 1 || dev.Status == 5) nBits |= 0x01;
                if (dev.Status == 2) nBits |= 0x02;
                if (dev.Status == 3) nBits |= 0x04;
                if (dev.Isolated) nBits |= 0x08;
            }
            return (byte)nBits;
        }

        /// <summary>
        /// 210/219: [AV low 7 bits, type low nibble | isolated 0x10 | AV bit 7 as 0x20, type high nibble | make &lt;&lt; 4].
        /// </summary>
        public static byte[] DeviceInfo(SimDevice dev)
        {
            if (dev == null)
            {
                return new byte[3];
            }
            return new byte[]
            {
                (byte)(dev.AV & 0x7F),
                (byte)((dev.Type & 0x0F) | (dev.Isolated ? 0x10 : 0) | ((dev.AV & 0x80) != 0 ? 0x20 : 0)),
                (byte)(((dev.Type >> 4) & 0x0F) | ((dev.Make & 7) << 4))
            };
        }
    }

    static class PanelModel
    {
        public static readonly object Lock = new object();
        public static SortedDictionary<int, SimSystem> Systems = new SortedDictionary<int, SimSystem>();

        public static byte CheckSum(byte[] ba, int nCount)
        {
            int nSum = 0;
            for (int i = 0; i < nCount; i++)
            {
                nSum += ba[i] & 0x7F;
            }
            return (byte)(nSum & 0x7F);
        }

        public static void SetText(byte[] baLine, string sText)
        {
            for (int i = 0; i < baLine.Length; i++)
            {
                char c = i < sText.Length ? sText[i] : ' ';
                baLine[i] = (byte)(c < 0xFF ? c : '?');
            }
        }

        /// <summary>
        /// Total request length (command byte to checksum) by command byte; 0 for an unknown command.
        /// </summary>
        public static int RequestLength(byte bCmd)
        {
            switch (bCmd)
            {
                case 247: case 228: case 231: case 224:
                    return 4;
                case 210: case 219: case 227: case 230: case 213: case 220: case 214: case 221: case 204: case 205:
                    return 5;
                case 211: case 212:
                    return 6;
                case 192: case 193: case 225: case 226: case 198: case 199: case 200: case 201: case 203:
                case 217: case 218: case 215: case 216: case 249: case 250: case 251:
                    return 3;
            }
            return (bCmd >= 240 && bCmd <= 246) ? 3 : 0;
        }

        /// <summary>
        /// Answers one checked request frame. Returns null when nothing is to be sent: the
        /// commands without reply, and every request for a system that is not configured.
        /// </summary>
        public static byte[] Handle(byte[] baReq)
        {
            byte bCmd = baReq[0];
            lock (Lock)
            {
                // The all-panels commands carry S=0 and reach every system; none is answered.
                if (bCmd == 215 || bCmd == 216 || bCmd == 249 || bCmd == 250 || bCmd == 251)
                {
                    foreach (SimSystem sysAll in Systems.Values)
                    {
                        if (bCmd == 249)
                        {
                            sysAll.Sounding = false;
                            sysAll.Led6 |= 2;
                        }
                        else if (bCmd == 250)
                        {
                            sysAll.Reset();
                        }
                        else if (bCmd == 251)
                        {
                            sysAll.Sounding = true;
                        }
                    }
                    return null;
                }

                SimSystem sys = null;
                if (!Systems.TryGetValue(baReq[1], out sys))
                {
                    return null;
                }
                SimDevice dev = baReq.Length >= 5 ? sys.Find(baReq[2], baReq[3]) : null;

                switch (bCmd)
                {
                    case 192:
                        return new byte[] { sys.StatusByte(), (byte)sys.PanelType };
                    case 193:
                        return sys.FullInfo();
                    case 247:
                    {
                        if (baReq[2] > 3)
                        {
                            return null;
                        }
                        byte[] baLine = new byte[41];
                        Array.Copy(sys.LCD[baReq[2]], baLine, 40);
                        baLine[40] = CheckSum(baLine, 40);
                        sys.LCDDirty[baReq[2]] = false;
                        return baLine;
                    }
                    case 225:
                        sys.LastEvent = sys.Events.Count > 0 ? sys.Events.Dequeue() : new byte[] { 127, 0, 0, 127 };
                        return sys.LastEvent;
                    case 226:
                        return sys.LastEvent ?? new byte[] { 127, 0, 0, 127 };
                    case 228:
                        return sys.ZoneLamps();
                    case 231:
                        return new byte[] { sys.LoopStatus(baReq[2]) };
                    case 210: case 219:
                        return SimSystem.DeviceInfo(dev);
                    case 227: case 230:
                        return new byte[] { (byte)(dev == null ? 0 : (dev.Isolated ? 20 : dev.Status)) };
                    case 213: case 220:
                    {
                        byte[] baDesc = new byte[23];
                        SetText(baDesc, dev == null ? "" : dev.Description);
                        baDesc[22] = CheckSum(baDesc, 22);
                        return baDesc;
                    }
                    case 214: case 221:
                    {
                        int nZone = dev == null ? 0 : dev.Zone;
                        return new byte[] { (byte)(nZone & 0x7F), (byte)((nZone >> 7) & 0x7F) };
                    }
                    case 204: case 205:
                    {
                        // Gekko and OctoPlus: 204 enables and 205 disables; the other types the reverse.
                        // An address with no device answers 0, which the host takes as a refusal.
                        if (dev == null)
                        {
                            return new byte[] { 0 };
                        }
                        bool bGekko = sys.PanelType == 49 || sys.PanelType == 50;
                        sys.SetIsolated(dev, bGekko ? bCmd == 205 : bCmd == 204);
                        return new byte[] { (byte)(bCmd - 192) };
                    }
                    case 199:
                        sys.Reset();
                        return null;
                    case 200:
                        sys.Sounding = !sys.Sounding;
                        break;
                    case 201:
                        sys.Sounding = false;
                        sys.Led6 |= 2;
                        break;
                    case 203:
                        sys.Led6 ^= 0x08;
                        break;
                    case 224:
                        return new byte[] { baReq[2] };
                    case 244:
                        sys.Led6 ^= 0x10;
                        break;
                    case 245:
                        sys.Led6 ^= 0x20;
                        break;
                    case 246:
                        sys.Led6 ^= 0x40;
                        break;
                }
                // The remaining commands (198, 200, 201, 203, 211, 212, 217, 218, 240..246) answer
                // with a single acknowledge byte: cmd - 192, or cmd - 176 for 240..246.
                return new byte[] { (byte)(bCmd >= 240 ? bCmd - 176 : bCmd - 192) };
            }
        }
    }
}
