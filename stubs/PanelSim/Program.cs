// PanelSim: a stand-in for a fire panel device, the TCP end the service polls. It is not a panel:
// it answers the service's request frames from a small model of each system (devices, lamps,
// LCD, event queue) and lets a test drive that model through standard input.
//
// Usage: mono PanelSim.exe <port> <devices-file> [-v]
//   Listens on 127.0.0.1:<port> and prints "listening <port>" when ready. With -v, or with the
//   environment variable PANELSIM_LOG=1, every request and reply is logged to stderr.
//
// Devices file: one entry a line, fields separated by blanks, '#' starts a comment line.
//   panel S type                 panel type code of system S: 12 JunoNET, 14 Junior,
//                                15 JuniorOEM, 27 RussianJunoNET, 49 Gekko, 50 OctoPlus.
//                                A system with no such line is a Gekko (49).
//   S L A type[/make] av zone [description]
//                                a device of system S on wire loop L (0..255) at address A
//                                (1..254): device type code (5 Optical, 6 Heat, 7 CallPoint,
//                                21 MultiSensor ...), make 0..7 (default 0), analog value
//                                0..255, zone 1..32 (0 = none), description up to 22 characters.
//   isolated S L A               the device starts isolated (disabled).
//   The loop is the wire loop: for a Gekko with LoopsPerPanel 0, panel P loop l is (P-1)*4+l-1.
//   Several systems may share the port; each request names its system by S.
//
// Commands on standard input, one a line; each is answered by "ok" or "error <reason>":
//   fire S L A, prealarm S L A, fault S L A, removed S L A, normal S L A
//                                set the device status and queue its event record
//   isolate S L A, enable S L A  isolate or re-enable the device (as commands 204/205 do)
//   av S L A value               set the analog value
//   reset S                      reset from the panel front (as command 199)
//   lcd S line text              set LCD line 0..3 to text, cut or padded to 40 characters
//   quit                         exit
// The end of standard input is not a command: the program keeps serving until "quit" or killed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace PanelSim
{
    static class Program
    {
        static bool _bLog = false;

        static int Main(string[] args)
        {
            List<string> lArgs = new List<string>(args);
            _bLog = lArgs.Remove("-v") || Environment.GetEnvironmentVariable("PANELSIM_LOG") == "1";
            int nPort = 0;
            if (lArgs.Count != 2 || !int.TryParse(lArgs[0], out nPort) || nPort < 1 || nPort > 65535)
            {
                Console.Error.WriteLine("usage: PanelSim.exe <port> <devices-file> [-v]");
                return 2;
            }

            string sError = LoadDevices(lArgs[1]);
            if (sError != null)
            {
                Console.Error.WriteLine(sError);
                return 2;
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, nPort);
            listener.Start();
            Thread thAccept = new Thread(() => AcceptLoop(listener));
            thAccept.IsBackground = true;
            thAccept.Start();
            Console.WriteLine("listening " + nPort);
            Console.Out.Flush();

            string sLine;
            while ((sLine = Console.ReadLine()) != null)
            {
                if (sLine.Trim() == "quit")
                {
                    Console.WriteLine("ok");
                    Console.Out.Flush();
                    return 0;
                }
                if (sLine.Trim().Length == 0)
                {
                    continue;
                }
                string sResult;
                lock (PanelModel.Lock)
                {
                    sResult = RunCommand(sLine);
                }
                Console.WriteLine(sResult == null ? "ok" : "error " + sResult);
                Console.Out.Flush();
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static string LoadDevices(string sPath)
        {
            string[] aLines;
            try
            {
                aLines = File.ReadAllLines(sPath);
            }
            catch (Exception ex)
            {
                return "error reading " + sPath + ": " + ex.Message;
            }

            for (int n = 0; n < aLines.Length; n++)
            {
                string sLine = aLines[n].Trim();
                if (sLine.Length == 0 || sLine.StartsWith("#"))
                {
                    continue;
                }
                string[] aF = Regex.Split(sLine, @"\s+");
                int nS = 0, nLoop = 0, nAddr = 0, nType = 0, nMake = 0, nAV = 0, nZone = 0;
                bool bOK;
                if (aF[0] == "panel")
                {
                    bOK = aF.Length == 3 && Num(aF[1], 0, 255, out nS) && Num(aF[2], 0, 255, out nType);
                    if (bOK)
                    {
                        GetSystem(nS).PanelType = nType;
                    }
                }
                else if (aF[0] == "isolated")
                {
                    SimDevice dev = null;
                    bOK = aF.Length == 4 && Num(aF[1], 0, 255, out nS) && Num(aF[2], 0, 255, out nLoop) && Num(aF[3], 1, 254, out nAddr)
                        && PanelModel.Systems.ContainsKey(nS) && (dev = PanelModel.Systems[nS].Find(nLoop, nAddr)) != null;
                    if (bOK)
                    {
                        dev.Isolated = true;
                    }
                }
                else
                {
                    string[] aType = aF.Length > 3 ? aF[3].Split('/') : new string[0];
                    bOK = aF.Length >= 6 && Num(aF[0], 0, 255, out nS) && Num(aF[1], 0, 255, out nLoop) && Num(aF[2], 1, 254, out nAddr)
                        && aType.Length <= 2 && Num(aType[0], 0, 255, out nType) && (aType.Length == 1 || Num(aType[1], 0, 7, out nMake))
                        && Num(aF[4], 0, 255, out nAV) && Num(aF[5], 0, 32, out nZone);
                    if (bOK)
                    {
                        SimDevice dev = new SimDevice();
                        dev.Loop = nLoop;
                        dev.Address = nAddr;
                        dev.Type = nType;
                        dev.Make = nMake;
                        dev.AV = nAV;
                        dev.Zone = nZone;
                        dev.Description = string.Join(" ", aF, 6, aF.Length - 6);
                        GetSystem(nS).Devices[SimSystem.Key(nLoop, nAddr)] = dev;
                    }
                }
                if (!bOK)
                {
                    return "error " + sPath + " line " + (n + 1) + ": " + sLine;
                }
            }
            return null;
        }

        static SimSystem GetSystem(int nS)
        {
            SimSystem sys = null;
            if (!PanelModel.Systems.TryGetValue(nS, out sys))
            {
                sys = new SimSystem(nS);
                PanelModel.Systems[nS] = sys;
            }
            return sys;
        }

        static bool Num(string s, int nMin, int nMax, out int nValue)
        {
            return int.TryParse(s, out nValue) && nValue >= nMin && nValue <= nMax;
        }

        /// <summary>
        /// Runs one standard-input command under the model lock. Returns null on success, else the reason.
        /// </summary>
        static string RunCommand(string sLine)
        {
            Match m = Regex.Match(sLine, @"^\s*lcd\s+(\d+)\s+([0-3])(?:\s(.*))?$");
            if (m.Success)
            {
                SimSystem sysLcd = null;
                if (!PanelModel.Systems.TryGetValue(int.Parse(m.Groups[1].Value), out sysLcd))
                {
                    return "no system " + m.Groups[1].Value;
                }
                int nLine = int.Parse(m.Groups[2].Value);
                PanelModel.SetText(sysLcd.LCD[nLine], m.Groups[3].Value);
                sysLcd.LCDDirty[nLine] = true;
                return null;
            }

            string[] aF = sLine.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int nS, nLoop = 0, nAddr = 0, nValue = 0;
            if (aF.Length < 2 || !int.TryParse(aF[1], out nS))
            {
                return "bad command: " + sLine;
            }
            SimSystem sys = null;
            if (!PanelModel.Systems.TryGetValue(nS, out sys))
            {
                return "no system " + nS;
            }
            if (aF[0] == "reset" && aF.Length == 2)
            {
                sys.Reset();
                return null;
            }

            int nArgs = aF[0] == "av" ? 5 : 4;
            if (aF.Length != nArgs || !Num(aF[2], 0, 255, out nLoop) || !Num(aF[3], 0, 255, out nAddr)
                || (nArgs == 5 && !Num(aF[4], 0, 255, out nValue)))
            {
                return "bad command: " + sLine;
            }
            SimDevice dev = sys.Find(nLoop, nAddr);
            if (dev == null)
            {
                return "no device " + nS + " " + nLoop + " " + nAddr;
            }

            int nStatus = Array.IndexOf(new string[] { "normal", "fault", "prealarm", "fire", "", "removed" }, aF[0]);
            if (nStatus >= 0)
            {
                if (dev.Isolated && nStatus != 0)
                {
                    return "device isolated " + nS + " " + nLoop + " " + nAddr;
                }
                sys.SetStatus(dev, nStatus);
            }
            else if (aF[0] == "isolate" || aF[0] == "enable")
            {
                sys.SetIsolated(dev, aF[0] == "isolate");
            }
            else if (aF[0] == "av")
            {
                dev.AV = nValue;
            }
            else
            {
                return "bad command: " + sLine;
            }
            return null;
        }

        static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread th = new Thread(() => Serve(client));
                th.IsBackground = true;
                th.Start();
            }
        }

        /// <summary>
        /// Serves one connection. Frames are cut by the request length table; a frame left
        /// incomplete for 200 ms is dropped, and so is a frame with a wrong checksum.
        /// </summary>
        static void Serve(TcpClient client)
        {
            Socket sock = client.Client;
            sock.NoDelay = true;
            Log("connect " + sock.RemoteEndPoint);
            List<byte> lBuf = new List<byte>();
            byte[] baRead = new byte[1024];
            try
            {
                while (true)
                {
                    if (!sock.Poll(200000, SelectMode.SelectRead))
                    {
                        if (lBuf.Count > 0)
                        {
                            Log("drop incomplete " + BitConverter.ToString(lBuf.ToArray()));
                            lBuf.Clear();
                        }
                        continue;
                    }
                    int nRead = sock.Receive(baRead);
                    if (nRead <= 0)
                    {
                        break;
                    }
                    for (int i = 0; i < nRead; i++)
                    {
                        lBuf.Add(baRead[i]);
                    }

                    while (lBuf.Count > 0)
                    {
                        int nLen = PanelModel.RequestLength(lBuf[0]);
                        if (nLen == 0)
                        {
                            Log("skip " + lBuf[0].ToString("X2"));
                            lBuf.RemoveAt(0);
                            continue;
                        }
                        if (lBuf.Count < nLen)
                        {
                            break;
                        }
                        byte[] baFrame = lBuf.GetRange(0, nLen).ToArray();
                        lBuf.RemoveRange(0, nLen);
                        if (baFrame[nLen - 1] != PanelModel.CheckSum(baFrame, nLen - 1))
                        {
                            Log("bad checksum " + BitConverter.ToString(baFrame));
                            continue;
                        }
                        byte[] baReply = PanelModel.Handle(baFrame);
                        Log("rx " + BitConverter.ToString(baFrame) + " tx " + (baReply == null ? "-" : BitConverter.ToString(baReply)));
                        if (baReply != null)
                        {
                            sock.Send(baReply);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("connection error: " + ex.Message);
            }
            Log("disconnect");
            client.Close();
        }

        static void Log(string sMsg)
        {
            if (_bLog)
            {
                Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + sMsg);
            }
        }
    }
}
