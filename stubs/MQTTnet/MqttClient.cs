// Stand-in for the MQTTnet 4 client (IMqttClient and the client MqttFactory creates). It is a
// stand-in with only the members the service uses; it is not the MQTTnet library. It speaks
// MQTT 3.1.1 over TCP, or over TLS when the options ask for it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Adapter;
using MQTTnet.Exceptions;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace MQTTnet.Client
{
    public interface IMqttClient
    {
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;

        Task<MqttClientConnectResult> ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default(CancellationToken));
        Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken = default(CancellationToken));
        Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken = default(CancellationToken));
        Task<MqttClientUnsubscribeResult> UnsubscribeAsync(MqttClientUnsubscribeOptions options, CancellationToken cancellationToken = default(CancellationToken));
        Task DisconnectAsync(MqttClientDisconnectOptions options, CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>
    /// One connection at a time. A background reader thread takes every packet from the broker:
    /// PUBLISH raises ApplicationMessageReceivedAsync, SUBACK and UNSUBACK complete the call
    /// waiting for that packet id, and a read of 0 bytes or an error drops the connection and
    /// raises DisconnectedAsync. A timer sends PINGREQ when nothing was sent for the keep-alive
    /// period.
    /// </summary>
    internal sealed class MqttClient : IMqttClient
    {
        #region Definiciones
        private const byte CONNECT = 0x10;
        private const byte CONNACK = 0x20;
        private const byte PUBLISH = 0x30;
        private const byte PUBACK = 0x40;
        private const byte PUBREC = 0x50;
        private const byte PUBREL = 0x60;
        private const byte PUBCOMP = 0x70;
        private const byte SUBSCRIBE = 0x82;
        private const byte SUBACK = 0x90;
        private const byte UNSUBSCRIBE = 0xA2;
        private const byte UNSUBACK = 0xB0;
        private const byte PINGREQ = 0xC0;
        private const byte PINGRESP = 0xD0;
        private const byte DISCONNECT = 0xE0;

        private const int STATE_DISCONNECTED = 0;
        private const int STATE_CONNECTING = 1;
        private const int STATE_CONNECTED = 2;
        #endregion

        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;

        #region Variables
        private readonly object _oStateLock = new object();
        private readonly object _oWriteLock = new object();
        private int _nState = STATE_DISCONNECTED;
        private MqttClientOptions _options;
        private TcpClient _tcpClient;
        private Stream _stream;
        private Timer _tmKeepAlive;
        private DateTime _dtLastSent;
        private DateTime _dtPingSent;
        private bool _bPingPending;
        private ushort _nLastPacketId;
        private readonly Dictionary<ushort, TaskCompletionSource<byte[]>> _dictPending = new Dictionary<ushort, TaskCompletionSource<byte[]>>();
        #endregion

        #region Conexion
        public async Task<MqttClientConnectResult> ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            lock (_oStateLock)
            {
                if (_nState == STATE_CONNECTED)
                {
                    throw new InvalidOperationException("It is not allowed to connect with a server after the connection is established.");
                }
                if (_nState != STATE_DISCONNECTED)
                {
                    throw new InvalidOperationException("Not allowed to connect while connect/disconnect is pending.");
                }
                _nState = STATE_CONNECTING;
                _options = options;
            }

            TcpClient tcpClient = new TcpClient();
            Stream stream = null;
            CancellationTokenSource ctsTimeout = cancellationToken.CanBeCanceled ? null : new CancellationTokenSource(options.Timeout);
            CancellationToken token = ctsTimeout != null ? ctsTimeout.Token : cancellationToken;
            try
            {
                token.ThrowIfCancellationRequested();
                // Closing the socket is the only way to break off a pending connect or read on
                // this framework, so the token closes it.
                using (token.Register(() => tcpClient.Close()))
                {
                    try
                    {
                        tcpClient.NoDelay = true;
                        tcpClient.SendTimeout = (int)options.Timeout.TotalMilliseconds;
                        await tcpClient.ConnectAsync(options.Server, options.EffectivePort).ConfigureAwait(false);
                        stream = tcpClient.GetStream();
                        if (options.UseTls)
                        {
                            SslStream sslStream = new SslStream(stream, false, (oSender, cert, chain, sslErrors) =>
                            {
                                if (options.CertificateValidationHandler != null)
                                {
                                    return options.CertificateValidationHandler(new MqttClientCertificateValidationEventArgs(sslErrors));
                                }
                                return sslErrors == SslPolicyErrors.None;
                            });
                            stream = sslStream;
                            await sslStream.AuthenticateAsClientAsync(options.Server, null, options.SslProtocol, false).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        token.ThrowIfCancellationRequested();
                        if (ex is IOException && ex.InnerException is SocketException)
                        {
                            ex = ex.InnerException;
                        }
                        throw new MqttCommunicationException(ex);
                    }

                    MqttClientConnectResult result = new MqttClientConnectResult();
                    try
                    {
                        WritePacket(stream, CONNECT, BuildConnect(options));
                        byte[] abyPacket = await ReadPacketAsync(stream).ConfigureAwait(false);
                        if ((abyPacket[0] & 0xF0) != CONNACK || abyPacket.Length != 3)
                        {
                            throw new MqttCommunicationException("The broker did not answer CONNECT with CONNACK.");
                        }
                        result.ResultCode = MapConnAck(abyPacket[2]);
                    }
                    catch (Exception ex)
                    {
                        token.ThrowIfCancellationRequested();
                        throw new MqttConnectingFailedException("Error while authenticating. " + ex.Message, ex, null);
                    }
                    if (result.ResultCode != MqttClientConnectResultCode.Success)
                    {
                        throw new MqttConnectingFailedException("Connecting with MQTT server failed (" + result.ResultCode + ").", null, result);
                    }

                    lock (_oStateLock)
                    {
                        _tcpClient = tcpClient;
                        _stream = stream;
                        _bPingPending = false;
                        _nState = STATE_CONNECTED;
                        _dictPending.Clear();
                    }
                    Thread thReader = new Thread(ReadLoop);
                    thReader.IsBackground = true;
                    thReader.Name = "MQTT reader";
                    thReader.Start(stream);
                    int nPeriod = (int)Math.Max(1000, Math.Min(options.KeepAlivePeriod.TotalMilliseconds / 4, 5000));
                    if (options.KeepAlivePeriod > TimeSpan.Zero)
                    {
                        lock (_oStateLock)
                        {
                            _tmKeepAlive = new Timer(KeepAliveTick, stream, nPeriod, nPeriod);
                        }
                    }
                    Raise(ConnectedAsync, new MqttClientConnectedEventArgs());
                    return result;
                }
            }
            catch (Exception)
            {
                // As MQTTnet 4 does, a failed attempt ends with DisconnectedAsync before the
                // exception reaches the caller.
                bool bOwnsState = false;
                lock (_oStateLock)
                {
                    if (_nState == STATE_CONNECTING)
                    {
                        _nState = STATE_DISCONNECTED;
                        bOwnsState = true;
                    }
                }
                CloseQuietly(stream, tcpClient);
                if (bOwnsState)
                {
                    Raise(DisconnectedAsync, new MqttClientDisconnectedEventArgs());
                }
                throw;
            }
            finally
            {
                if (ctsTimeout != null)
                {
                    ctsTimeout.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends DISCONNECT and closes the connection; DisconnectedAsync is raised as for any drop.
        /// </summary>
        public Task DisconnectAsync(MqttClientDisconnectOptions options, CancellationToken cancellationToken = default(CancellationToken))
        {
            Stream stream = GetConnectedStream();
            Send(stream, DISCONNECT, new byte[0]);
            Drop(stream, new MqttCommunicationException("The client disconnected."));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ends the connection that owns the stream. Calls for an older stream, or a second call
        /// for the same one, do nothing, so DisconnectedAsync is raised once per connection.
        /// </summary>
        private void Drop(Stream stream, Exception exReason)
        {
            TcpClient tcpClient;
            List<TaskCompletionSource<byte[]>> listPending;
            lock (_oStateLock)
            {
                if (_stream == null || _stream != stream)
                {
                    return;
                }
                tcpClient = _tcpClient;
                _stream = null;
                _tcpClient = null;
                _nState = STATE_DISCONNECTED;
                if (_tmKeepAlive != null)
                {
                    _tmKeepAlive.Dispose();
                    _tmKeepAlive = null;
                }
                listPending = new List<TaskCompletionSource<byte[]>>(_dictPending.Values);
                _dictPending.Clear();
            }
            CloseQuietly(stream, tcpClient);
            string sReason = exReason != null ? exReason.Message : "The broker closed the connection.";
            Trace.TraceInformation("MQTT connection closed: {0}", sReason);
            foreach (TaskCompletionSource<byte[]> tcs in listPending)
            {
                tcs.TrySetException(new MqttCommunicationException(sReason, exReason));
            }
            Raise(DisconnectedAsync, new MqttClientDisconnectedEventArgs());
        }

        private static void CloseQuietly(Stream stream, TcpClient tcpClient)
        {
            try
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception)
            {
            }
            try
            {
                tcpClient.Close();
            }
            catch (Exception)
            {
            }
        }

        private static MqttClientConnectResultCode MapConnAck(byte nReturnCode)
        {
            switch (nReturnCode)
            {
                case 0: return MqttClientConnectResultCode.Success;
                case 1: return MqttClientConnectResultCode.UnsupportedProtocolVersion;
                case 2: return MqttClientConnectResultCode.ClientIdentifierNotValid;
                case 3: return MqttClientConnectResultCode.ServerUnavailable;
                case 4: return MqttClientConnectResultCode.BadUserNameOrPassword;
                case 5: return MqttClientConnectResultCode.NotAuthorized;
                default: return MqttClientConnectResultCode.UnspecifiedError;
            }
        }

        /// <summary>
        /// Always writes protocol level 4 (MQTT 3.1.1), whereas MQTTnet 4 takes the protocol
        /// version from the options and can also speak 3.1.0 and 5.0.
        /// </summary>
        private static byte[] BuildConnect(MqttClientOptions options)
        {
            MemoryStream ms = new MemoryStream();
            WriteString(ms, "MQTT");
            ms.WriteByte(4); // Nivel de protocolo 3.1.1
            byte nFlags = 0;
            bool bUser = options.UserName != null;
            bool bPassword = bUser && options.Password != null;
            if (options.CleanSession)
            {
                nFlags |= 0x02;
            }
            if (bUser)
            {
                nFlags |= 0x80;
            }
            if (bPassword)
            {
                nFlags |= 0x40;
            }
            ms.WriteByte(nFlags);
            int nKeepAlive = (int)Math.Min(ushort.MaxValue, options.KeepAlivePeriod.TotalSeconds);
            ms.WriteByte((byte)(nKeepAlive >> 8));
            ms.WriteByte((byte)(nKeepAlive & 0xFF));
            WriteString(ms, options.ClientId ?? "");
            if (bUser)
            {
                WriteString(ms, options.UserName);
            }
            if (bPassword)
            {
                WriteString(ms, options.Password);
            }
            return ms.ToArray();
        }
        #endregion

        #region Publicar y suscribir
        public Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (applicationMessage == null)
            {
                throw new ArgumentNullException("applicationMessage");
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(applicationMessage.Topic) || applicationMessage.Topic.IndexOfAny(new char[] { '+', '#' }) >= 0)
            {
                throw new ArgumentException("The topic must not be empty or hold the wildcards '+' and '#'.");
            }
            Stream stream = GetConnectedStream();

            MemoryStream ms = new MemoryStream();
            WriteString(ms, applicationMessage.Topic);
            byte[] abyPayload = applicationMessage.Payload ?? new byte[0];
            ms.Write(abyPayload, 0, abyPayload.Length);
            // The header never carries QoS bits, so this stub sends every message at QoS 0
            // whatever its QualityOfServiceLevel and returns Success without waiting for the
            // broker; MQTTnet 4 sends at the requested level and, for QoS 1 and 2, completes only
            // after PUBACK or PUBCOMP.
            byte nHeader = PUBLISH;
            if (applicationMessage.Retain)
            {
                nHeader |= 0x01;
            }
            Send(stream, nHeader, ms.ToArray());

            MqttClientPublishResult result = new MqttClientPublishResult();
            result.ReasonCode = MqttClientPublishReasonCode.Success;
            return Task.FromResult(result);
        }

        public async Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            if (options.TopicFilters.Count == 0)
            {
                throw new ArgumentException("At least one topic filter must be set.");
            }
            MemoryStream ms = new MemoryStream();
            foreach (MqttTopicFilter filter in options.TopicFilters)
            {
                WriteString(ms, filter.Topic);
                ms.WriteByte((byte)filter.QualityOfServiceLevel);
            }
            byte[] abyAck = await SendAndWaitAck(SUBSCRIBE, ms.ToArray(), cancellationToken).ConfigureAwait(false);

            // SUBACK body: packet id, then one return code per filter in the order sent.
            List<MqttClientSubscribeResultItem> listItems = new List<MqttClientSubscribeResultItem>();
            for (int i = 0; i < options.TopicFilters.Count; i++)
            {
                int nCode = i + 2 < abyAck.Length ? abyAck[i + 2] : 0x80;
                MqttClientSubscribeResultItem item = new MqttClientSubscribeResultItem();
                item.TopicFilter = options.TopicFilters[i];
                item.ResultCode = nCode <= 2 ? (MqttClientSubscribeResultCode)nCode : MqttClientSubscribeResultCode.UnspecifiedError;
                listItems.Add(item);
            }
            MqttClientSubscribeResult result = new MqttClientSubscribeResult();
            result.Items = listItems;
            return result;
        }

        public async Task<MqttClientUnsubscribeResult> UnsubscribeAsync(MqttClientUnsubscribeOptions options, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            if (options.TopicFilters.Count == 0)
            {
                throw new ArgumentException("At least one topic filter must be set.");
            }
            MemoryStream ms = new MemoryStream();
            foreach (string sTopic in options.TopicFilters)
            {
                WriteString(ms, sTopic);
            }
            await SendAndWaitAck(UNSUBSCRIBE, ms.ToArray(), cancellationToken).ConfigureAwait(false);

            // MQTT 3.1.1 UNSUBACK carries no per-filter codes, so every filter reads Success.
            List<MqttClientUnsubscribeResultItem> listItems = new List<MqttClientUnsubscribeResultItem>();
            foreach (string sTopic in options.TopicFilters)
            {
                MqttClientUnsubscribeResultItem item = new MqttClientUnsubscribeResultItem();
                item.TopicFilter = sTopic;
                item.ResultCode = MqttClientUnsubscribeResultCode.Success;
                listItems.Add(item);
            }
            MqttClientUnsubscribeResult result = new MqttClientUnsubscribeResult();
            result.Items = listItems;
            return result;
        }

        /// <summary>
        /// Sends a packet that starts with a fresh packet id and waits for the acknowledgement
        /// with the same id. The wait ends with the caller's token, or with the options timeout
        /// when the token cannot be cancelled, or when the connection drops.
        /// </summary>
        private async Task<byte[]> SendAndWaitAck(byte nHeader, byte[] abyAfterId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TaskCompletionSource<byte[]> tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            Stream stream;
            ushort nPacketId;
            TimeSpan tsTimeout;
            lock (_oStateLock)
            {
                if (_nState != STATE_CONNECTED || _stream == null)
                {
                    throw new MqttCommunicationException("The client is not connected.");
                }
                stream = _stream;
                tsTimeout = _options.Timeout;
                do
                {
                    _nLastPacketId++;
                    if (_nLastPacketId == 0)
                    {
                        _nLastPacketId = 1;
                    }
                }
                while (_dictPending.ContainsKey(_nLastPacketId));
                nPacketId = _nLastPacketId;
                _dictPending[nPacketId] = tcs;
            }

            CancellationTokenSource ctsTimeout = cancellationToken.CanBeCanceled ? null : new CancellationTokenSource(tsTimeout);
            CancellationToken token = ctsTimeout != null ? ctsTimeout.Token : cancellationToken;
            try
            {
                using (token.Register(() => tcs.TrySetCanceled()))
                {
                    byte[] abyBody = new byte[abyAfterId.Length + 2];
                    abyBody[0] = (byte)(nPacketId >> 8);
                    abyBody[1] = (byte)(nPacketId & 0xFF);
                    Buffer.BlockCopy(abyAfterId, 0, abyBody, 2, abyAfterId.Length);
                    Send(stream, nHeader, abyBody);
                    return await tcs.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                lock (_oStateLock)
                {
                    TaskCompletionSource<byte[]> tcsOld;
                    if (_dictPending.TryGetValue(nPacketId, out tcsOld) && tcsOld == tcs)
                    {
                        _dictPending.Remove(nPacketId);
                    }
                }
                if (ctsTimeout != null)
                {
                    ctsTimeout.Dispose();
                }
            }
        }

        private Stream GetConnectedStream()
        {
            lock (_oStateLock)
            {
                if (_nState != STATE_CONNECTED || _stream == null)
                {
                    throw new MqttCommunicationException("The client is not connected.");
                }
                return _stream;
            }
        }

        /// <summary>
        /// Writes one packet. A write failure drops the connection and reaches the caller as
        /// MqttCommunicationException.
        /// </summary>
        private void Send(Stream stream, byte nHeader, byte[] abyBody)
        {
            try
            {
                WritePacket(stream, nHeader, abyBody);
            }
            catch (Exception ex)
            {
                Drop(stream, ex);
                throw new MqttCommunicationException(ex);
            }
        }
        #endregion

        #region Lectura y keep-alive
        private void ReadLoop(object oStream)
        {
            Stream stream = (Stream)oStream;
            Exception exReason = null;
            try
            {
                byte[] abyPacket;
                while ((abyPacket = ReadPacket(stream)) != null)
                {
                    HandlePacket(stream, abyPacket);
                }
            }
            catch (Exception ex)
            {
                exReason = ex;
            }
            Drop(stream, exReason);
        }

        /// <summary>
        /// The packet holds the fixed header byte at index 0 and the body after it.
        /// </summary>
        private void HandlePacket(Stream stream, byte[] abyPacket)
        {
            byte nHeader = abyPacket[0];
            switch (nHeader & 0xF0)
            {
                case PUBLISH:
                    {
                        int nQoS = (nHeader >> 1) & 0x03;
                        int nTopicLen = (abyPacket[1] << 8) | abyPacket[2];
                        int nPos = 3 + nTopicLen;
                        MqttApplicationMessage msg = new MqttApplicationMessage();
                        msg.Topic = Encoding.UTF8.GetString(abyPacket, 3, nTopicLen);
                        msg.Retain = (nHeader & 0x01) != 0;
                        msg.QualityOfServiceLevel = (MqttQualityOfServiceLevel)nQoS;
                        byte[] abyId = null;
                        if (nQoS > 0)
                        {
                            abyId = new byte[] { abyPacket[nPos], abyPacket[nPos + 1] };
                            nPos += 2;
                        }
                        msg.Payload = new byte[abyPacket.Length - nPos];
                        Buffer.BlockCopy(abyPacket, nPos, msg.Payload, 0, msg.Payload.Length);
                        Raise(ApplicationMessageReceivedAsync, new MqttApplicationMessageReceivedEventArgs(msg));
                        if (nQoS == 1)
                        {
                            Send(stream, PUBACK, abyId);
                        }
                        else if (nQoS == 2)
                        {
                            Send(stream, PUBREC, abyId);
                        }
                        break;
                    }
                case PUBREL:
                    Send(stream, PUBCOMP, new byte[] { abyPacket[1], abyPacket[2] });
                    break;
                case SUBACK:
                case UNSUBACK:
                    {
                        ushort nPacketId = (ushort)((abyPacket[1] << 8) | abyPacket[2]);
                        TaskCompletionSource<byte[]> tcs;
                        lock (_oStateLock)
                        {
                            if (_dictPending.TryGetValue(nPacketId, out tcs))
                            {
                                _dictPending.Remove(nPacketId);
                            }
                        }
                        if (tcs != null)
                        {
                            byte[] abyBody = new byte[abyPacket.Length - 1];
                            Buffer.BlockCopy(abyPacket, 1, abyBody, 0, abyBody.Length);
                            tcs.TrySetResult(abyBody);
                        }
                        break;
                    }
                case PINGRESP:
                    _bPingPending = false;
                    break;
            }
        }

        /// <summary>
        /// Sends PINGREQ once nothing was written for the keep-alive period. A PINGRESP missing
        /// for another full period drops the connection.
        /// </summary>
        private void KeepAliveTick(object oStream)
        {
            Stream stream = (Stream)oStream;
            TimeSpan tsKeepAlive;
            lock (_oStateLock)
            {
                if (_stream != stream)
                {
                    return;
                }
                tsKeepAlive = _options.KeepAlivePeriod;
            }
            DateTime dtNow = DateTime.UtcNow;
            if (_bPingPending)
            {
                if (dtNow - _dtPingSent > tsKeepAlive)
                {
                    Drop(stream, new MqttCommunicationException("The broker did not answer PINGREQ in time."));
                }
                return;
            }
            if (dtNow - _dtLastSent >= tsKeepAlive)
            {
                _dtPingSent = dtNow;
                _bPingPending = true;
                try
                {
                    Send(stream, PINGREQ, new byte[0]);
                }
                catch (Exception)
                {
                    // Send has already dropped the connection.
                }
            }
        }
        #endregion

        #region Paquetes
        private void WritePacket(Stream stream, byte nHeader, byte[] abyBody)
        {
            MemoryStream ms = new MemoryStream(abyBody.Length + 5);
            ms.WriteByte(nHeader);
            int nLen = abyBody.Length;
            do
            {
                byte nDigit = (byte)(nLen % 128);
                nLen /= 128;
                if (nLen > 0)
                {
                    nDigit |= 0x80;
                }
                ms.WriteByte(nDigit);
            }
            while (nLen > 0);
            ms.Write(abyBody, 0, abyBody.Length);
            lock (_oWriteLock)
            {
                stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                stream.Flush();
                _dtLastSent = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Reads one packet, blocking. Returns null when the broker closed the connection.
        /// </summary>
        private static byte[] ReadPacket(Stream stream)
        {
            byte[] abyOne = new byte[1];
            if (!ReadFull(stream, abyOne, 0, 1))
            {
                return null;
            }
            byte nHeader = abyOne[0];
            int nLen = 0;
            int nMultiplier = 1;
            for (int i = 0; ; i++)
            {
                if (i == 4)
                {
                    throw new MqttCommunicationException("Malformed remaining length.");
                }
                if (!ReadFull(stream, abyOne, 0, 1))
                {
                    return null;
                }
                nLen += (abyOne[0] & 0x7F) * nMultiplier;
                nMultiplier *= 128;
                if ((abyOne[0] & 0x80) == 0)
                {
                    break;
                }
            }
            byte[] abyPacket = new byte[nLen + 1];
            abyPacket[0] = nHeader;
            if (!ReadFull(stream, abyPacket, 1, nLen))
            {
                return null;
            }
            return abyPacket;
        }

        private static bool ReadFull(Stream stream, byte[] abyBuffer, int nOffset, int nCount)
        {
            while (nCount > 0)
            {
                int nRead = stream.Read(abyBuffer, nOffset, nCount);
                if (nRead <= 0)
                {
                    return false;
                }
                nOffset += nRead;
                nCount -= nRead;
            }
            return true;
        }

        /// <summary>
        /// Reads the CONNACK during connect, off the caller's thread.
        /// </summary>
        private static Task<byte[]> ReadPacketAsync(Stream stream)
        {
            return Task.Run(() =>
            {
                byte[] abyPacket = ReadPacket(stream);
                if (abyPacket == null)
                {
                    throw new MqttCommunicationException("The broker closed the connection.");
                }
                return abyPacket;
            });
        }

        private static void WriteString(MemoryStream ms, string sText)
        {
            byte[] abyText = Encoding.UTF8.GetBytes(sText);
            ms.WriteByte((byte)(abyText.Length >> 8));
            ms.WriteByte((byte)(abyText.Length & 0xFF));
            ms.Write(abyText, 0, abyText.Length);
        }
        #endregion

        /// <summary>
        /// Runs every handler of the event in turn on the current thread. A failing handler is
        /// traced and does not stop the others or the client.
        /// </summary>
        private static void Raise<T>(Func<T, Task> handlers, T args)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Func<T, Task> handler in handlers.GetInvocationList())
            {
                try
                {
                    Task oTask = handler(args);
                    if (oTask != null)
                    {
                        oTask.Wait();
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("MQTT event handler failed: {0}", ex.Message);
                }
            }
        }
    }
}
