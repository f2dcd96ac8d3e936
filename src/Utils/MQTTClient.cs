/*
 * Wraps an MQTTnet client behind a background worker thread that connects, reconnects and keeps
 * broker subscriptions in step with a list of wanted topics. Callers set the address and
 * credentials, add topics, then call Start. DoWork builds the connection options once. It retries
 * the connection no sooner than 15 seconds after each failure or drop, and on each connected 250
 * ms pass it diffs the wanted list against the topics it has actually subscribed. Publish runs on
 * the caller's thread and blocks for up to 5 seconds. Connection, disconnection, messages and
 * errors go out through events that carry CallbackParam, and TopicMatch offers standalone filter
 * matching.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using System.Net;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace Vallator.QUANOMEX.Utils
{

    internal class MQTTClient
    {

        #region Definiciones
        /// <summary>
        /// Every event passes the CallbackParam string current when it fires, which lets a handler
        /// shared by several instances tell which one raised it.
        /// </summary>
        public delegate void OnConnected_Delegate(string sCallbackParam);
        public delegate void OnDisconnected_Delegate(string sCallbackParam);
        public delegate void OnMessage_Delegate(string sTopic, string sPayLoad, string sCallbackParam);
        /// <summary>
        /// bError is true at every call site shown here, and sMessage is the same text stored in
        /// LastError.
        /// </summary>
        public delegate void OnEvent_Delegate(bool bError, string sMessage, string sCallbackParam);
        #endregion
  
        #region Variables y propiedades
        public event OnConnected_Delegate OnConnectedEvent;
        public event OnDisconnected_Delegate OnDisconnectedEvent;
        public event OnMessage_Delegate OnMessageEvent;
        /// <summary>
        /// These events are raised from the worker thread or from the MQTTnet client's handlers,
        /// not on the thread that called Start, so subscribers must handle calls from other
        /// threads.
        /// </summary>
        public event OnEvent_Delegate OnEventEvent;


        private string _sIPAddress = "";
        /// <summary>
        /// 1883 is the standard unencrypted MQTT port; SetConnectionProperties overwrites it
        /// whether or not TLS is turned on.
        /// </summary>
        private int _nPort = 1883;
        private string _sUserName = "";
        /// <summary>
        /// Holds the value returned by Crypto.EncryptingString; DoWork passes it through
        /// Crypto.DecryptingString only when it builds the connection credentials.
        /// </summary>
        private string _sEncryptedPassword = ""; 
        private string _sCallbackParam = "";

        public string IPAddress
        {
            get { return _sIPAddress; }
        }
        public int Port
        {
            get { return _nPort; }
        }

        public string UserName
        {
            get { return _sUserName; }
        }

        /// <summary>
        /// Time of the last failed connect, disconnect or worker error. The worker makes no connect
        /// attempt until 15 seconds have passed since it; the MinValue start lets the first attempt
        /// happen on the first pass.
        /// </summary>
        private DateTime _dtLast = DateTime.MinValue;
        /// <summary>
        /// Holds the most recent failure text from Publish or the worker; it is only overwritten by
        /// later failures and never cleared on success.
        /// </summary>
        public string LastError
        {
            get { return _sLastError; }
        }
        private string _sLastError = "";
        public string CallbackParam
        {
            get { return _sCallbackParam; }
            set { _sCallbackParam = value; }
        }

        /// <summary>
        /// Set true only by DoWork after ConnectAsync returns Success, and set false by the
        /// disconnect handler; MqttClient_ConnectedAsync does not touch it.
        /// </summary>
        public bool IsConnected { get { return _bConnected; } }

        /// <summary>
        /// Topics the caller wants subscribed. It is also the lock object shared by AddTopic,
        /// RemoveTopic and the worker's sync step, and the worker removes entries the broker
        /// refuses.
        /// </summary>
        private List<string> _listSubTopics = new List<string>();
        #endregion

        /// <summary>
        /// Creates one MQTTnet client for the lifetime of this object and wires its three handlers;
        /// no connection is made until Start runs the worker.
        /// </summary>
        public MQTTClient()
        {
            _mqttFactory = new MqttFactory();
            {
                _mqttClient = _mqttFactory.CreateMqttClient();

                // Set up handlers
                _mqttClient.ApplicationMessageReceivedAsync += MqttClient_ApplicationMessageReceivedAsync;
                _mqttClient.DisconnectedAsync += MqttClient_DisconnectedAsync;
                _mqttClient.ConnectedAsync += MqttClient_ConnectedAsync;
            }            
        }

        /// <summary>
        /// Takes effect only for a worker started afterwards, because DoWork reads these fields
        /// once when it builds the connection options.
        /// </summary>
        public void SetConnectionProperties(string sIPAddress, int nPort, bool bTLS)
        {
            _sIPAddress = sIPAddress;
            _nPort = nPort;
            _bUseTLS = bTLS;
        }
        /// <summary>
        /// Like the connection settings, these are read only when DoWork starts; a null or empty
        /// user name means no credentials are sent.
        /// </summary>
        public void SetUserCredentials(string sUserName, string sPassword)
        {
            _sUserName = sUserName;
            _sEncryptedPassword = Crypto.EncryptingString(sPassword);  // Guardamos la contrasenya encriptada del password
        }
        private bool _bUseTLS;


        #region Sincronizacion threads
        private MQTTnet.Client.IMqttClient _mqttClient;
        private MQTTnet.MqttFactory _mqttFactory;

        /// <summary>
        /// Written by the worker and by the disconnect handler; _bTopicsListUpdate asks the worker
        /// to rerun the subscription diff on its next connected pass.
        /// </summary>
        private bool _bConnected;
        private bool _bTopicsListUpdate;
        /// <summary>
        /// _bThreadRunning is set by DoWork itself for as long as it executes, while _bThreadRun is
        /// the run request that Start sets and Stop clears.
        /// </summary>
        private bool _bThreadRunning;
        private bool _bThreadRun;
        #endregion

        #region Gestion de topics
        /// <summary>
        /// Duplicates return without raising the update flag. A new topic is subscribed on the
        /// worker's next connected pass. This call can block while the worker holds the lock during
        /// a broker call.
        /// </summary>
        public void AddTopic(string sTopic)
        {
            lock (_listSubTopics)
            {
                if (_listSubTopics.Contains(sTopic))
                    return;

                _bTopicsListUpdate = true;
                _listSubTopics.Add(sTopic);
            }
        }

        /// <summary>
        /// Raises the update flag even when the topic was not in the list, so the worker reruns the
        /// diff and unsubscribes the topic if it had been subscribed.
        /// </summary>
        public void RemoveTopic(string sTopic)
        {
            lock (_listSubTopics)
            {
                _bTopicsListUpdate = true;
                _listSubTopics.Remove(sTopic);
            }
        }
        #endregion

        /// <summary>
        /// Each call starts a new worker thread and returns true at once; connecting happens later
        /// on that thread, so IsConnected is still false right after Start.
        /// </summary>
        public bool Start()
        {
            _bThreadRun = true;
            Thread oTh = new Thread(DoWork);
            oTh.Start();
            return true;
        }

        /// <summary>
        /// Blocks until the worker finishes its current pass and closes the broker connection. A
        /// broker call in progress can add up to about 5 seconds.
        /// </summary>
        public bool Stop()
        {
            _bThreadRun = false;
            while(_bThreadRunning)
            {
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Returns true only on a Success reason code. Any other code stores ReasonString in
        /// LastError, and an exception or timeout stores its message; both of those paths return
        /// false.
        /// </summary>
        public bool Publish(string sTopic, bool bRetain, string sMessage)
        {
            try
            {
                var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(sTopic) // Topic
                .WithPayload(sMessage) // Payload
                .WithRetainFlag(bRetain)
                .Build();

                // The token cancels the publish after 5 × 1000 = 5000 ms, which bounds how long
                // the Wait below can block.
                var cancelToken = new CancellationTokenSource(5 * 1000);

                // Task.Run followed by Wait turns the async call into a synchronous one; a failure
                // surfaces from Wait wrapped in an AggregateException.
                var oTask = Task.Run(() => this._mqttClient.PublishAsync(applicationMessage, cancelToken.Token));
                oTask.Wait();
                if (oTask.Result != null)
                {
                    if (oTask.Result.ReasonCode == MqttClientPublishReasonCode.Success)
                    {
                        return true;
                    }
                    else
                    {
                        _sLastError = oTask.Result.ReasonString;
                    }
                }



            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message because the AggregateException thrown by
                // Wait wraps the actual cause, such as the cancellation after 5 seconds.
                _sLastError = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                
            }
            return false;   
        }

        #region Eventos de MQTT
        Task MqttClient_ConnectedAsync(MqttClientConnectedEventArgs arg)
        {
            // Raises only the event; the worker sets IsConnected separately once ConnectAsync
            // returns Success.
            if (OnConnectedEvent != null)
                OnConnectedEvent(_sCallbackParam);

            return Task.CompletedTask;
        }

        Task MqttClient_DisconnectedAsync(MqttClientDisconnectedEventArgs arg)
        {
            // Stamping the time makes the worker wait 15 seconds before it tries to reconnect.
            _dtLast = DateTime.Now;
            // Checking and clearing the flag first means OnDisconnectedEvent fires once per
            // connected period, and not for disconnect reports that arrive while already marked
            // disconnected.
            if(_bConnected)
            {                
                _bConnected = false;
                if (OnDisconnectedEvent!=null)
                    OnDisconnectedEvent(_sCallbackParam);
            }
            return Task.CompletedTask;
        }

        Task MqttClient_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
        {
            if(OnMessageEvent !=null)
            {
                // Messages for every subscribed topic arrive here with their payload converted to
                // a string; sorting them by topic is left to the handler, for which TopicMatch can
                // be used.
                OnMessageEvent(arg.ApplicationMessage.Topic,arg.ApplicationMessage.ConvertPayloadToString(), _sCallbackParam);
            }
            return Task.CompletedTask;
        }
        #endregion

        /// <summary>
        /// Worker body started by Start. On each 250 ms pass it either attempts a connection (no
        /// sooner than 15 s after _dtLast, each attempt limited to 5 s) or, when connected and
        /// flagged, syncs subscriptions. An error event is raised only when the error text differs
        /// from the last one reported, and sLastError is kept across reconnects. After the loop it
        /// disconnects and clears _bThreadRunning, which releases Stop.
        /// </summary>
        void DoWork()
        {
            _bThreadRunning = true;

            var mqttClientOptionsBuilder = new MqttClientOptionsBuilder()
                                .WithTcpServer(_sIPAddress, _nPort);
            if(_bUseTLS)
            {
                mqttClientOptionsBuilder.WithTlsOptions(
                         o =>
                         {
                             o.WithCertificateValidationHandler(args =>
                             {
                                 // The server certificate is accepted only when the handshake
                                 // reports no policy errors, and only TLS 1.2 is offered.
                                 return args.SslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                             });
                             o.WithSslProtocols(System.Security.Authentication.SslProtocols.Tls12);
                         });
            }

            // Usuario y password si se necesita para conectarnos
            if (_sUserName != null && _sUserName.Length > 0)
            {
                // The stored password is decrypted once here, so SetUserCredentials calls made
                // later do not reach a running worker.
                mqttClientOptionsBuilder.WithCredentials(_sUserName, Crypto.DecryptingString(_sEncryptedPassword));
            }

            MqttClientOptions options = mqttClientOptionsBuilder.Build();
            // Local mirror of the topics the broker has granted on the current connection; only
            // this thread uses it.
            List<string> listSubTopics = new List<string>();
            string sLastError = string.Empty;

            while (_bThreadRun)
            {
                Thread.Sleep(250);
                try
                {
                    if (_bConnected == false)
                    {
                        // Example: a failure at t = 0 s makes the passes from 0.25 s to 14.75 s
                        // skip, so the next attempt comes on the first pass at or after 15 s, and
                        // each new failure restamps _dtLast.
                        if( (DateTime.Now-_dtLast).TotalSeconds < 15)
                        {
                            continue;
                        }

                        try
                        {
                            var cancelToken = new CancellationTokenSource(5*1000);

                            var oTask = Task.Run(() => this._mqttClient.ConnectAsync(options, cancelToken.Token));

                            oTask.Wait();
                            if (oTask.Result != null && oTask.Result.ResultCode == MqttClientConnectResultCode.Success)
                            {
                                _bConnected = true;
                                System.Diagnostics.Trace.TraceInformation("MQTT connected [{0}:{1}]", _sIPAddress, _nPort);
                                // The mirror is emptied and the flag set so that the next pass
                                // subscribes every wanted topic again on this connection.
                                listSubTopics.Clear();
                                _bTopicsListUpdate = true;
                            }
                            else
                            {
                                _dtLast = DateTime.Now;
                                if (oTask.Result != null)
                                {
                                    _sLastError = oTask.Result.ToString();
                                }
                                else
                                {
                                    _sLastError = "Unable to connect";
                                }

                                System.Diagnostics.Trace.TraceError("MQTT unable to connect [{0}:{1}]: {2}", _sIPAddress, _nPort, oTask.Result);
                                // Reports only a changed error text, so a broker that stays
                                // unreachable with the same error produces one event rather than
                                // one every 15 seconds.
                                if (sLastError != _sLastError)
                                {
                                    if (OnEventEvent != null)
                                        OnEventEvent(true, _sLastError, _sCallbackParam);

                                    sLastError = _sLastError;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _sLastError = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                            _dtLast = DateTime.Now;

                            System.Diagnostics.Trace.TraceError("MQTT unable to connect [{0}:{1}]: {2}", _sIPAddress, _nPort, _sLastError);
                            if (sLastError != _sLastError)
                            {
                                if (OnEventEvent != null)
                                    OnEventEvent(true, _sLastError, _sCallbackParam);

                                sLastError = _sLastError;
                            }
                        }

                        // Skips the subscription sync on any pass that started disconnected,
                        // including the pass that has just connected.
                        continue;
                    }

                    // Holding the lock across the broker calls keeps the wanted list stable during
                    // the diff, but AddTopic and RemoveTopic wait until the sync ends.
                    lock (_listSubTopics)
                    {
                        if (_bTopicsListUpdate)
                        {                        
                            // The flag is cleared before the broker calls. If a call throws, the
                            // outer catch sets it again, so the next pass retries the sync.
                            _bTopicsListUpdate = false;
                            // Diff example: a mirror of {a, b} and a wanted list of {b, c} leave
                            // listRemoveSubs = {a} and listAddSubs = {c}.
                            List<string> listRemoveSubs = new List<string>();
                            listRemoveSubs.AddRange(listSubTopics);
                            List<string> listAddSubs = new List<string>();
                            foreach (string sTopic in _listSubTopics)
                            {
                                if (listSubTopics.Contains(sTopic))
                                {
                                    listRemoveSubs.Remove(sTopic);
                                }
                                else
                                {
                                    listAddSubs.Add(sTopic);
                                }
                            }

                            // Nos suscribimos
                            if (listAddSubs.Count > 0)
                            {
                                // All new topics go into one subscribe request at QoS 0, bounded
                                // by the same 5 second token pattern.
                                var mqttSubscribeOptionsBuilder= _mqttFactory.CreateSubscribeOptionsBuilder();
                                foreach (string topicToSubscribe in listAddSubs)
                                {
                                    mqttSubscribeOptionsBuilder.WithTopicFilter(topicToSubscribe, MqttQualityOfServiceLevel.AtMostOnce);
                                }

                                var mqttSubscribeOptions = mqttSubscribeOptionsBuilder.Build();
                                var cancelToken = new CancellationTokenSource(5*1000);
                                {
                                    var oTask = Task.Run(() => this._mqttClient.SubscribeAsync(mqttSubscribeOptions, cancelToken.Token));

                                    oTask.Wait();
                                    if (oTask.Result != null)
                                    {
                                        foreach (MqttClientSubscribeResultItem item in oTask.Result.Items)
                                        {
                                            // Only granted topics enter the mirror. A refused
                                            // topic is dropped from the wanted list, so it is not
                                            // retried until AddTopic adds it again.
                                            if (item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS0 || item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS1 || item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS2)
                                            {
                                                System.Diagnostics.Trace.TraceInformation("MQTT subscribed [{0}:{1}]: {2} - {3}", _sIPAddress, _nPort, item.TopicFilter.Topic, item.ResultCode);
                                                listSubTopics.Add(item.TopicFilter.Topic);
                                            }
                                            else
                                            {
                                                this._listSubTopics.Remove(item.TopicFilter.Topic);
                                            }
                                        }
                                    }
                                }
                            }

                            // Nos desuscribimos de los topics que no se necesitan
                            if (listRemoveSubs.Count > 0)
                            {
                                var mqttUnsubscribeOptionsBuilder = _mqttFactory.CreateUnsubscribeOptionsBuilder();
                                foreach (string topicToSubscribe in listRemoveSubs)
                                {
                                    mqttUnsubscribeOptionsBuilder.WithTopicFilter(topicToSubscribe);
                                }

                                var mqttUnsubscribeOptions = mqttUnsubscribeOptionsBuilder.Build();
                                var cancelToken = new CancellationTokenSource(5*1000);
                                {
                                    var oTask = Task.Run(() => this._mqttClient.UnsubscribeAsync(mqttUnsubscribeOptions, cancelToken.Token));

                                    oTask.Wait();
                                    if (oTask.Result!=null)
                                    {
                                        foreach (MqttClientUnsubscribeResultItem item in oTask.Result.Items)
                                        {
                                            // Each item the broker returns leaves the mirror
                                            // whatever its result code, so a failed unsubscribe is
                                            // not retried; only successes are traced.
                                            listSubTopics.Remove(item.TopicFilter);
                                            if (item.ResultCode == MqttClientUnsubscribeResultCode.Success)
                                            {
                                                System.Diagnostics.Trace.TraceInformation("MQTT unsubscribed [{0}:{1}]: {2} - {3}", _sIPAddress, _nPort, item.TopicFilter, item.ResultCode);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Restamping _dtLast here means that, if the failure came from a lost
                    // connection, the reconnect also waits 15 seconds from this moment.
                    _sLastError = ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message;
                    _dtLast = DateTime.Now;
                    
                    _bTopicsListUpdate = true;
                    System.Diagnostics.Trace.TraceError("MQTT generic error [{0}:{1}]: {2}", _sIPAddress, _nPort, _sLastError);
                    if (sLastError != _sLastError)
                    {
                        if (OnEventEvent != null)
                            OnEventEvent(true, _sLastError, _sCallbackParam);

                        sLastError = _sLastError;
                    }
                }
            }
            // Closes the connection, so a stopped client receives nothing more.
            if (_bConnected)
            {
                try
                {
                    // Errors here are only traced, so the worker still clears _bThreadRunning and
                    // Stop returns.
                    Task.Run(() => this._mqttClient.DisconnectAsync(new MqttClientDisconnectOptions())).Wait();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError("MQTT disconnect error [{0}:{1}]: {2}", _sIPAddress, _nPort, ex.Message);
                }
            }
            _bThreadRunning = false;
        }

        /// <summary>
        /// Matches a topic name against an MQTT filter in a single pass with one cursor in each
        /// string. A '+' must fill a whole level and skips name characters up to the next '/'. A
        /// '#' must be the last character and must either start the filter or follow a '/'. A null
        /// or empty name or filter gives false. Examples: "a/bc/d" matches "a/+/d", "a/b/c" matches
        /// "a/#", and "a/b" does not match "a".
        /// </summary>
        public static bool TopicMatch(string sTopicName, string sTopicFilter)
        {
            if (string.IsNullOrEmpty(sTopicName))
            {
                return false;
            }
            if (string.IsNullOrEmpty(sTopicFilter))
            {
                return false;
            }
            int nFilterPos = 0;
            int nFilterLen = sTopicFilter.Length;
            int nNamePos = 0;
            int nNameLen = sTopicName.Length;
            while (nFilterPos < nFilterLen && nNamePos < nNameLen)
            {
                if (sTopicFilter[nFilterPos] == sTopicName[nNamePos])
                {
                    // Parent-level case: the name's last character matches and the filter has only
                    // "/#" left, so "a" matches "a/#".
                    if (nNamePos == nNameLen - 1 && nFilterPos == nFilterLen - 3 && sTopicFilter[nFilterPos + 1] == '/' && sTopicFilter[nFilterPos + 2] == '#')
                    {
                        return true;
                    }
                    nFilterPos++;
                    nNamePos++;
                    if (nFilterPos == nFilterLen && nNamePos == nNameLen)
                    {
                        return true;
                    }
                    // The name is used up and a lone '+' ends the filter, which matches an empty
                    // last level: "a/" matches "a/+", while "ab" against "ab+" fails the '/'
                    // check.
                    if (nNamePos == nNameLen && nFilterPos == nFilterLen - 1 && sTopicFilter[nFilterPos] == '+')
                    {
                        if (nFilterPos > 0 && sTopicFilter[nFilterPos - 1] != '/')
                        {
                            return false;
                        }
                        return true;
                    }
                }
                else
                {
                    // A '+' that does not stand as its own level, as in "a+/b", makes the match
                    // fail.
                    if (sTopicFilter[nFilterPos] == '+')
                    {
                        if (nFilterPos > 0 && sTopicFilter[nFilterPos - 1] != '/')
                        {
                            return false;
                        }
                        if (nFilterPos < nFilterLen - 1 && sTopicFilter[nFilterPos + 1] != '/')
                        {
                            return false;
                        }
                        nFilterPos++;
                        // Consumes the level's characters but leaves the '/' in place, to be
                        // compared with the '/' that must follow the '+' in the filter.
                        while (nNamePos < nNameLen && sTopicName[nNamePos] != '/')
                        {
                            nNamePos++;
                        }
                        if (nNamePos == nNameLen && nFilterPos == nFilterLen)
                        {
                            return true;
                        }
                        continue;
                    }
                    // A '#' that sits inside a level or is not last, as in "a#" or "a/#/b", fails;
                    // otherwise the rest of the name matches.
                    if (sTopicFilter[nFilterPos] == '#')
                    {
                        if (nFilterPos > 0 && sTopicFilter[nFilterPos - 1] != '/')
                        {
                            return false;
                        }
                        if (nFilterPos + 1 != nFilterLen)
                        {
                            return false;
                        }
                        return true;
                    }
                    // Plain characters differ, so there is no match.
                    return false;
                }
            }
            // Handles a name that ends at the '/' before "+/#" in the filter. For example,
            // "a/b" matches "a/+/#".
            return nFilterPos > 0 && nFilterPos + 2 == nFilterLen && nNamePos == nNameLen && sTopicFilter[nFilterPos - 1] == '+' && sTopicFilter[nFilterPos] == '/' && sTopicFilter[nFilterPos + 1] == '#';
        }
    }
}
