// Stand-in for the MQTTnet 4 client API (connect, TLS, subscribe and unsubscribe options with
// their builders, results and event arguments). It is a stand-in with only the members the
// service uses; it is not the MQTTnet library.
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Authentication;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace MQTTnet.Client
{
    #region Opciones de conexion
    public sealed class MqttClientOptions
    {
        internal string Server = "";
        internal int? Port;
        internal string ClientId = Guid.NewGuid().ToString("N");
        internal bool CleanSession = true;
        internal TimeSpan KeepAlivePeriod = TimeSpan.FromSeconds(15);
        internal TimeSpan Timeout = TimeSpan.FromSeconds(100);
        internal string UserName;
        internal string Password;
        internal bool UseTls;
        internal SslProtocols SslProtocol = SslProtocols.Tls12;
        internal Func<MqttClientCertificateValidationEventArgs, bool> CertificateValidationHandler;

        /// <summary>
        /// 1883 for plain TCP and 8883 for TLS when WithTcpServer gave no port.
        /// </summary>
        internal int EffectivePort
        {
            get { return Port ?? (UseTls ? 8883 : 1883); }
        }
    }

    public sealed class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions _options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithTcpServer(string sServer, int? nPort = null)
        {
            _options.Server = sServer;
            _options.Port = nPort;
            return this;
        }

        /// <summary>
        /// Switches TLS on and lets the caller set the validation handler and protocols.
        /// </summary>
        public MqttClientOptionsBuilder WithTlsOptions(Action<MqttClientTlsOptionsBuilder> configure)
        {
            MqttClientTlsOptionsBuilder builder = new MqttClientTlsOptionsBuilder(_options);
            _options.UseTls = true;
            if (configure != null)
            {
                configure(builder);
            }
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string sUserName, string sPassword)
        {
            _options.UserName = sUserName;
            _options.Password = sPassword;
            return this;
        }

        public MqttClientOptions Build()
        {
            if (string.IsNullOrEmpty(_options.Server))
            {
                throw new InvalidOperationException("A channel must be set.");
            }
            return _options;
        }
    }

    public sealed class MqttClientTlsOptionsBuilder
    {
        private readonly MqttClientOptions _options;

        internal MqttClientTlsOptionsBuilder(MqttClientOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Called from the TLS handshake with the broker's certificate check result. Returning
        /// false refuses the broker.
        /// </summary>
        public MqttClientTlsOptionsBuilder WithCertificateValidationHandler(Func<MqttClientCertificateValidationEventArgs, bool> handler)
        {
            _options.CertificateValidationHandler = handler;
            return this;
        }

        public MqttClientTlsOptionsBuilder WithSslProtocols(SslProtocols sslProtocols)
        {
            _options.SslProtocol = sslProtocols;
            return this;
        }
    }

    /// <summary>
    /// Carries only the policy errors in this stub, whereas MQTTnet's version also gives the
    /// handler the certificate, the chain and the client options.
    /// </summary>
    public sealed class MqttClientCertificateValidationEventArgs : EventArgs
    {
        internal MqttClientCertificateValidationEventArgs(SslPolicyErrors sslPolicyErrors)
        {
            SslPolicyErrors = sslPolicyErrors;
        }

        public SslPolicyErrors SslPolicyErrors { get; private set; }
    }
    #endregion

    #region Suscripciones
    public sealed class MqttClientSubscribeOptions
    {
        internal readonly List<MqttTopicFilter> TopicFilters = new List<MqttTopicFilter>();
    }

    public sealed class MqttClientSubscribeOptionsBuilder
    {
        private readonly MqttClientSubscribeOptions _options = new MqttClientSubscribeOptions();

        public MqttClientSubscribeOptionsBuilder WithTopicFilter(string sTopic, MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.AtMostOnce)
        {
            MqttTopicFilter filter = new MqttTopicFilter();
            filter.Topic = sTopic;
            filter.QualityOfServiceLevel = qos;
            _options.TopicFilters.Add(filter);
            return this;
        }

        public MqttClientSubscribeOptions Build()
        {
            return _options;
        }
    }

    /// <summary>
    /// Empty in this stub, unlike MQTTnet, whose disconnect options hold a reason code and a reason
    /// string.
    /// </summary>
    public sealed class MqttClientDisconnectOptions
    {
    }

    public sealed class MqttClientUnsubscribeOptions
    {
        internal readonly List<string> TopicFilters = new List<string>();
    }

    public sealed class MqttClientUnsubscribeOptionsBuilder
    {
        private readonly MqttClientUnsubscribeOptions _options = new MqttClientUnsubscribeOptions();

        public MqttClientUnsubscribeOptionsBuilder WithTopicFilter(string sTopic)
        {
            _options.TopicFilters.Add(sTopic);
            return this;
        }

        public MqttClientUnsubscribeOptions Build()
        {
            return _options;
        }
    }
    #endregion

    #region Resultados
    /// <summary>
    /// MQTT 3.1.1 CONNACK return codes 1 to 5 map to the MQTT 5 style codes MQTTnet 4 reports.
    /// </summary>
    public enum MqttClientConnectResultCode
    {
        /// <summary>
        /// Only these seven codes exist here, while MQTTnet also defines others such as Banned and
        /// ServerBusy.
        /// </summary>
        Success = 0,
        UnspecifiedError = 128,
        UnsupportedProtocolVersion = 132,
        ClientIdentifierNotValid = 133,
        BadUserNameOrPassword = 134,
        NotAuthorized = 135,
        ServerUnavailable = 136
    }

    public sealed class MqttClientConnectResult
    {
        public MqttClientConnectResultCode ResultCode { get; internal set; }

        public override string ToString()
        {
            return "Connect result: " + ResultCode;
        }
    }

    /// <summary>
    /// Only Success is defined here, unlike MQTTnet, which also reports codes such as
    /// NoMatchingSubscribers and NotAuthorized.
    /// </summary>
    public enum MqttClientPublishReasonCode
    {
        Success = 0
    }

    public sealed class MqttClientPublishResult
    {
        public MqttClientPublishReasonCode ReasonCode { get; internal set; }

        public string ReasonString { get; internal set; }
    }

    public enum MqttClientSubscribeResultCode
    {
        GrantedQoS0 = 0,
        GrantedQoS1 = 1,
        GrantedQoS2 = 2,
        UnspecifiedError = 128
    }

    public sealed class MqttClientSubscribeResultItem
    {
        public MqttTopicFilter TopicFilter { get; internal set; }

        public MqttClientSubscribeResultCode ResultCode { get; internal set; }
    }

    public sealed class MqttClientSubscribeResult
    {
        public IReadOnlyCollection<MqttClientSubscribeResultItem> Items { get; internal set; }
    }

    public enum MqttClientUnsubscribeResultCode
    {
        Success = 0
    }

    public sealed class MqttClientUnsubscribeResultItem
    {
        public string TopicFilter { get; internal set; }

        public MqttClientUnsubscribeResultCode ResultCode { get; internal set; }
    }

    public sealed class MqttClientUnsubscribeResult
    {
        public IReadOnlyCollection<MqttClientUnsubscribeResultItem> Items { get; internal set; }
    }
    #endregion

    #region Argumentos de eventos
    /// <summary>
    /// Empty in this stub, whereas MQTTnet passes the connect result with this event.
    /// </summary>
    public sealed class MqttClientConnectedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Empty in this stub, whereas MQTTnet's arguments also give the reason, the exception and
    /// whether the client was connected.
    /// </summary>
    public sealed class MqttClientDisconnectedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// MQTTnet's version also carries the client id and acknowledgement controls, which this stub
    /// lacks.
    /// </summary>
    public sealed class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        internal MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage)
        {
            ApplicationMessage = applicationMessage;
        }

        public MqttApplicationMessage ApplicationMessage { get; private set; }
    }
    #endregion
}
