/*
 * Keeps one TCP or serial link to a device and exchanges request and reply messages over it. A
 * background worker opens and reopens the link and, for TCP, reads the stream; serial data arrives
 * through the port's DataReceived event instead. Both paths append received chunks to the shared,
 * locked list _lReceivedData. SendMessage clears that list, writes the request, and lets
 * WaitAnswer assemble the reply from it. Each start method calls Stop first, and Stop closes the
 * link to unblock reads, then spins until the worker clears _bThreadCommRunning before disposing
 * the transport. Connection changes are raised through OnEventConnection from the worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;

namespace Vallator.QUANOMEX.OWLSrv
{
    /// <summary>
    /// The caller should call Dispose or Stop to end the background worker and release the port or
    /// socket.
    /// </summary>
    class QUANOMEXSystemConn
    {
        public enum ConnType { None = 0, Serial = 1, TCP = 2 }
        public enum EventConnectionType { Connected, ConnetionLost, Reconnected, UnableToConnect, ConnectedButNoReply }

        /// <summary>
        /// Raised on the worker thread, so handlers must not block it for long.
        /// </summary>
        public delegate void EventConnection_Delegate(QUANOMEXSystemConn system, EventConnectionType ev);
        public event EventConnection_Delegate OnEventConnection;

        /// <summary>
        /// Set true only by a successful Open and false by Close. SendMessage refuses to send while
        /// it is false, and the worker tries to reopen the link while it is false.
        /// </summary>
        private bool _bConnected = false;

        private string _sIpAddress = "";
        internal string TCPIPAddress { get { return _sIpAddress; } }

        private int _nPort = 10001;
        internal int TCPIPPort { get { return _nPort; } }


        /// <summary>
        /// Seconds before the first connection attempt. The worker backdates its 30-second
        /// reconnect timer by this amount.
        /// </summary>
        private int _nInitDelayStart = 5;
        
        private string _sLastError = "";

        private ConnType _connType = ConnType.None;
        private SerialPort _serialPort = null;
        private TcpClient _tcpClient = null;
        
        /// <summary>
        /// Milliseconds of silence WaitAnswer tolerates. The count restarts whenever a chunk
        /// arrives.
        /// </summary>
        private int _nTimeOut = 5000;
        public int TimeOut
        {
            get { return _nTimeOut; }
            set { _nTimeOut = value; }
        }

        /// <summary>
        /// Set by Close just before closing, so the worker's catch can tell a deliberate close from
        /// a real failure. Open clears it.
        /// </summary>
        bool _bDisconnecting = false;

        object _lockSend = new object();
        /// <summary>
        /// Time the last send finished. SendMessage keeps at least 250 ms between sends.
        /// </summary>
        private DateTime _dtLastMsg = DateTime.Now;


        /// <summary>
        /// Received chunks in arrival order. Every access locks the list itself.
        /// </summary>
        private List<byte[]> _lReceivedData = new List<byte[]>();

        /// <summary>
        /// This is set from the start of a worker until it ends. Stop spins on it.
        /// </summary>
        private bool _bThreadCommRunning = false;
        /// <summary>
        /// Loop condition of the worker. Only Stop clears it.
        /// </summary>
        private bool _bThreadCommRun = false;
        
        public QUANOMEXSystemConn()
        {
        }

        public void Dispose()
        {
            Stop();
        }


        /// <summary>
        /// An empty address or port 0 records TCP as the connection type and returns true without
        /// starting a worker, so the link stays idle.
        /// </summary>
        public bool StartTcpIp(string sIpAddress, int nPort)
        {
            Stop();

            _connType = ConnType.TCP;
            _sIpAddress = sIpAddress;
            _nPort = nPort;

            if(_sIpAddress.Length == 0 || _nPort == 0)
                return true;

            _bThreadCommRun = true;

            try
            {
                Thread thread = new Thread(new ThreadStart(CommunicationsWorkThread));
                // Set before the start, so a Stop right after this waits for the new worker.
                _bThreadCommRunning = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                // Reset so that a later Stop does not spin forever waiting for a worker that never
                // started.
                _bThreadCommRunning = false;
                Trace.WriteLine("QUANOMEXSystemConn.StartTcpIp - Exception: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only configures the port here; the worker opens it through Open. The DataReceived
        /// handler is attached here and detached in Stop.
        /// </summary>
        public bool StartSerial(string sPortName, int nBaudRate, int nDatabits, Parity parity, StopBits stopBits)
        {
            Stop();
            _connType = ConnType.Serial;
            _bThreadCommRun = true;

            try
            {
                _serialPort = new SerialPort();

                _serialPort.PortName = sPortName;
                _serialPort.BaudRate = nBaudRate;
                _serialPort.DataBits = nDatabits;
                _serialPort.Parity = parity;
                _serialPort.StopBits = stopBits;
                _serialPort.DataReceived += SerialPort_DataReceived;

                Thread thread = new Thread(new ThreadStart(CommunicationsWorkThread));
                // Set before the start, so a Stop right after this waits for the new worker.
                _bThreadCommRunning = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                _bThreadCommRunning = false;
                Trace.WriteLine("QUANOMEXSystemConn.StartSerial - Exception: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Order matters: Close makes a blocked TCP read in the worker throw, so the worker can see
        /// the cleared flag and exit. The wait has no timeout and polls every 25 ms.
        /// </summary>
        public void Stop()
        {
            _bThreadCommRun = false;
            Close();

            while (_bThreadCommRunning)
            {
                Thread.Sleep(25);
            }

            try
            {
                if (_connType == ConnType.TCP)
                {
                    if (_tcpClient != null)
                        _tcpClient.Dispose();
                }
                else if (_connType == ConnType.Serial)
                {
                    if (_serialPort != null)
                    {
                        _serialPort.DataReceived -= SerialPort_DataReceived;
                        _serialPort.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("QUANOMEXSystemConn.Stop - Exception: " + ex.Message);
            }

            // TCP clients are recreated by Open, but a serial port is only recreated by
            // StartSerial. After Stop, Open returns false for serial.
            _tcpClient = null;
            _serialPort = null;
        }

        /// <summary>
        /// Only closes the link. The worker notices, raises ConnetionLost, and reopens after its
        /// 30-second wait.
        /// </summary>
        public void RestartConnection()
        {
            Close();
        }

        /// <summary>
        /// Closes any existing link first. Each TCP open creates a new TcpClient, while serial
        /// reuses the configured port. Any exception leaves the connection marked as not connected.
        /// </summary>
        private bool Open()
        {
            Close();
            // Cleared after Close, because Close sets it.
            _bDisconnecting = false;

            try
            {
                if (_connType == ConnType.TCP)
                {
                    _tcpClient = new TcpClient();
                    _tcpClient.Connect(_sIpAddress, _nPort);
                }
                else if (_connType == ConnType.Serial)
                {
                    if (_serialPort == null)
                        return false;
                    _serialPort.Open();
                }
            }
            catch (Exception ex)
            {
                _bConnected = false;
                Trace.WriteLine("QUANOMEXSystemConn.Open - Exception: " + ex.Message);
                return false;
            }

            _bConnected = true;
            return true;
        }

        private void Close()
        {
            try
            {
                if (_connType == ConnType.TCP)
                {
                    if (_tcpClient != null)
                    {
                        _bDisconnecting = true;
                        _tcpClient.Close();
                    }
                }
                else if (_connType == ConnType.Serial)
                {
                    if (_serialPort != null)
                    {
                        _bDisconnecting = true;
                        _serialPort.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("QUANOMEXSystemConn.Close - Exception: " + ex.Message);
            }

            // Cleared even if closing threw, so the worker will try to reconnect.
            _bConnected = false;
        }
        
        /// <summary>
        /// Returns false when not connected, on answer time-out, or on exception; an exception also
        /// closes the link so the worker reconnects. Without bExpectAnswer it returns true after
        /// the write. An nExpectedLength of 0 or less means the reply ends only when the line falls
        /// silent.
        /// </summary>
        public bool SendMessage(byte[] baMessage, out byte[] baResponse, bool bExpectAnswer, int nExpectedLength)
        {
            baResponse = null;

            if (_bConnected == false)
                return false;

            lock (_lockSend)
            {
                // Example: if the previous send ended at t=0 and this one begins at t=100 ms, it
                // sleeps in 10 ms steps until about t=250.
                while ((DateTime.Now - _dtLastMsg).TotalMilliseconds < 250)
                    Thread.Sleep(10);

                // clear current buffer
                lock (_lReceivedData) _lReceivedData.Clear();

                try
                {
                    if (_connType == ConnType.TCP)
                    {
                        NetworkStream stream = _tcpClient.GetStream();
                        // If the stream cannot write, the write is skipped but an expected answer
                        // is still awaited.
                        if (stream.CanWrite)
                            stream.Write(baMessage, 0, baMessage.Length);

                        if (bExpectAnswer)
                        {
                            if (WaitAnswer(out baResponse, nExpectedLength) == false)
                                return false;
                        }
                    }
                    else if (_connType == ConnType.Serial)
                    {
                        // Drops bytes not yet read from the driver, so leftovers from an earlier
                        // exchange cannot join this reply.
                        _serialPort.DiscardOutBuffer();
                        _serialPort.DiscardInBuffer();
                        _serialPort.Write(baMessage, 0, baMessage.Length);

                        if (bExpectAnswer)
                        {
                            if (WaitAnswer(out baResponse, nExpectedLength) == false)
                                return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_connType == ConnType.TCP)
                        Trace.WriteLine("QUANOMEXSystemConn.SendMessage - TCP exception: " + ex.Message);
                    else
                        Trace.WriteLine("QUANOMEXSystemConn.SendMessage - Serial exception: " + ex.Message);

                    _sLastError = ex.Message;

                    // Stamped on failure too, so the next send still keeps the 250 ms gap.
                    _dtLastMsg = DateTime.Now;
                    Close();

                    return false;
                }
                _dtLastMsg = DateTime.Now;
            }

            return true;
        }

        /// <summary>
        /// Polls every 10 ms and takes one chunk per pass. It returns true once nExpectedLength
        /// bytes are collected. If some data has arrived and then the line stays silent for
        /// _nTimeOut ms, it returns true with a warning. It returns false if nothing arrives within
        /// _nTimeOut.
        /// </summary>
        private bool WaitAnswer(out byte[] baResponse, int nExpectedLength)
        {
            baResponse = null;
            DateTime dtStart = DateTime.Now;

            while (true)
            {
                Thread.Sleep(10);

                if (baResponse != null)
                {
                    // Example with a 5000 ms time-out: an expected length of 10 with only 6 bytes
                    // received returns true 5 s after the last chunk, with the warning.
                    if (nExpectedLength > 0 && baResponse.Length >= nExpectedLength)
                        return true;

                    if ((DateTime.Now - dtStart).TotalMilliseconds > _nTimeOut)
                    {
                        Trace.WriteLine("QUANOMEXSystemConn.WaitAnswer - WARNING - Incomplete answer.");
                        return true;
                    }
                }
                else if ((DateTime.Now - dtStart).TotalMilliseconds > _nTimeOut)
                    break;

                lock (_lReceivedData)
                {
                    if (_lReceivedData.Count > 0)
                    {
                        byte[] baRead = _lReceivedData[0];

                        if (baResponse == null)
                            baResponse = new byte[0];

                        // The silence timer restarts with every chunk, so a slow but steady reply
                        // never times out.
                        dtStart = DateTime.Now;

                        int i = 0;
                        // Counts the leading run of 255 bytes in this chunk only. Example:
                        // [255,255,1,2] appends [1,2], and [255,255] appends nothing but still
                        // makes the reply non-null.
                        for (i = 0; i < baRead.Length; i++)
                        {
                            if (baRead[i] != 255)
                                break;
                        }

                        if (i > 0)
                            baResponse = baResponse.Concat(baRead.Skip(i)).ToArray();
                        else
                            baResponse = baResponse.Concat(baRead).ToArray();

                        _lReceivedData.RemoveAt(0);
                    }
                }
            }

            Trace.WriteLine("QUANOMEXSystemConn.WaitAnswer - Time-out.");

            return false;
        }

        /// <summary>
        /// SerialPort raises this on a secondary thread. Each read is copied into its own array
        /// before being queued.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                byte[] RecBuffer = new byte[10240];

                // Reads only what has arrived; the port stays open for the next data.
                int read;
                while (_serialPort.BytesToRead > 0 && (read = _serialPort.Read(RecBuffer, 0, RecBuffer.Length)) != 0)
                {
                    byte[] cbuf = new byte[read];
                    Array.Copy(RecBuffer, 0, cbuf, 0, read);

                    lock (_lReceivedData) _lReceivedData.Add(cbuf);
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine("QUANOMEXSystemConn.SerialPort_DataReceived: " + ex.Message);
            }
        }

        private void CommunicationsWorkThread()
        {
            byte[] _RecBuffer = new byte[10240];

            // Example: with InitDelayStart 5, the reference starts 25 s in the past, so the first
            // open attempt comes after about 5 s instead of 30 s.
            DateTime dtReference = DateTime.Now.AddSeconds(-(30 - _nInitDelayStart));
            bool bFirstOpen = true;
            bool bNoReply = true;

            _bThreadCommRunning = true;

            while (_bThreadCommRun)
            {
                try
                {
                    #region CONNECTION
                    // Open is attempted at most once every 30 s. The reference is reset after
                    // every attempt, whether it succeeds or fails.
                    if (_bConnected == false)
                    {
                        Thread.Sleep(25);

                        if ((DateTime.Now - dtReference).TotalSeconds < 30)
                            continue;

                        if (Open())
                        {
                            // bNoReply starts true and is never set back to true. So
                            // UnableToConnect is raised at most once per worker, and only when the
                            // first attempt fails.
                            bNoReply = false;

                            // The first successful open raises Connected; every later one raises
                            // Reconnected.
                            if (bFirstOpen)
                            {
                                OnEventConnection?.Invoke(this, EventConnectionType.Connected);
                                bFirstOpen = false;
                            }
                            else
                                OnEventConnection?.Invoke(this, EventConnectionType.Reconnected);
                        }
                        else if (bNoReply)
                        {
                            bNoReply = false;
                            OnEventConnection?.Invoke(this, EventConnectionType.UnableToConnect);
                        }

                        dtReference = DateTime.Now;

                        continue;
                    }
                    #endregion

                    if (_connType == ConnType.TCP)
                    {
                        using (NetworkStream stream = _tcpClient.GetStream())
                        {
                            int i;
                            // Blocks until data arrives. Each chunk is queued and restarts the
                            // reconnect timer.
                            while ((i = stream.Read(_RecBuffer, 0, _RecBuffer.Length)) != 0)
                            {
                                byte[] cbuf = new byte[i];
                                Array.Copy(_RecBuffer, 0, cbuf, 0, i);

                                lock (_lReceivedData)
                                    _lReceivedData.Add(cbuf);

                                dtReference = DateTime.Now;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions caused by a deliberate Close (Stop or RestartConnection) skip the
                    // trace and the extra Close. ConnetionLost is raised in both cases, including
                    // during Stop.
                    if (_bDisconnecting == false)
                    {
                        Trace.WriteLine("QUANOMEXSystemConn.WorkThread: " + ex.Message);
                        Close();
                    }

                    OnEventConnection?.Invoke(this, EventConnectionType.ConnetionLost);
                    // Reconnection waits a full 30 s from the loss.
                    dtReference = DateTime.Now;
                }
            }

            // Releases the spin loop in Stop.
            _bThreadCommRunning = false;
        }

        #region REQUEST - RESPONSE
        public bool IsConnected { get { return _bConnected; } }
        public ConnType ConnectionType { get { return _connType; } }

        /// <summary>
        /// The worker reads this once when it starts, so it must be set before StartTcpIp or
        /// StartSerial to take effect.
        /// </summary>
        public int InitDelayStart { get { return _nInitDelayStart; } set { _nInitDelayStart = value; } }

        /// <summary>
        /// Host and port joined by a colon for TCP, and the port name for serial. Returns an empty
        /// string when no connection type is set or after Stop has released the serial port.
        /// </summary>
        public string ConnectionInfo
        {
            get
            {
                if (_connType == ConnType.TCP)
                    return _sIpAddress + ":" + _nPort.ToString();
                else if (_connType == ConnType.Serial && _serialPort != null)
                    return _serialPort.PortName;

                return "";
            }
        }

        #endregion
    }
}
