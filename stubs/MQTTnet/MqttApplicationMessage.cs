// Stand-in for the MQTTnet 4 client API (MqttFactory, MqttApplicationMessage and its builder).
// It is a stand-in with only the members the service uses; it is not the MQTTnet library.
using System;
using System.Text;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace MQTTnet
{
    public sealed class MqttFactory
    {
        public IMqttClient CreateMqttClient()
        {
            return new MqttClient();
        }

        public MqttClientSubscribeOptionsBuilder CreateSubscribeOptionsBuilder()
        {
            return new MqttClientSubscribeOptionsBuilder();
        }

        public MqttClientUnsubscribeOptionsBuilder CreateUnsubscribeOptionsBuilder()
        {
            return new MqttClientUnsubscribeOptionsBuilder();
        }
    }

    public sealed class MqttApplicationMessage
    {
        public string Topic { get; set; }

        public byte[] Payload { get; set; }

        public bool Retain { get; set; }

        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }

        /// <summary>
        /// UTF-8 text of the payload; null when the payload is empty, as MQTTnet 4 does.
        /// </summary>
        public string ConvertPayloadToString()
        {
            if (Payload == null || Payload.Length == 0)
            {
                return null;
            }
            return Encoding.UTF8.GetString(Payload);
        }
    }

    public sealed class MqttApplicationMessageBuilder
    {
        private string _sTopic;
        private byte[] _abyPayload;
        private bool _bRetain;

        public MqttApplicationMessageBuilder WithTopic(string sTopic)
        {
            _sTopic = sTopic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(string sPayload)
        {
            _abyPayload = sPayload == null ? new byte[0] : Encoding.UTF8.GetBytes(sPayload);
            return this;
        }

        public MqttApplicationMessageBuilder WithRetainFlag(bool bRetain = true)
        {
            _bRetain = bRetain;
            return this;
        }

        public MqttApplicationMessage Build()
        {
            if (string.IsNullOrEmpty(_sTopic))
            {
                throw new InvalidOperationException("Topic or TopicAlias is not set.");
            }
            MqttApplicationMessage msg = new MqttApplicationMessage();
            msg.Topic = _sTopic;
            msg.Payload = _abyPayload ?? new byte[0];
            msg.Retain = _bRetain;
            msg.QualityOfServiceLevel = MqttQualityOfServiceLevel.AtMostOnce;
            return msg;
        }
    }
}

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}

namespace MQTTnet.Packets
{
    using MQTTnet.Protocol;

    public sealed class MqttTopicFilter
    {
        public string Topic { get; set; }

        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }
}

namespace MQTTnet.Exceptions
{
    public class MqttCommunicationException : Exception
    {
        public MqttCommunicationException(string sMessage) : base(sMessage)
        {
        }

        public MqttCommunicationException(string sMessage, Exception exInner) : base(sMessage, exInner)
        {
        }

        /// <summary>
        /// Carries the inner exception's text, so a refused TCP connect reads like the socket error.
        /// </summary>
        public MqttCommunicationException(Exception exInner) : base(exInner.Message, exInner)
        {
        }
    }
}

namespace MQTTnet.Adapter
{
    using MQTTnet.Client;
    using MQTTnet.Exceptions;

    /// <summary>
    /// Thrown by ConnectAsync when the broker answers CONNACK with a refusal, or the CONNECT
    /// exchange breaks off.
    /// </summary>
    public sealed class MqttConnectingFailedException : MqttCommunicationException
    {
        public MqttConnectingFailedException(string sMessage, Exception exInner, MqttClientConnectResult result) : base(sMessage, exInner)
        {
            Result = result;
        }

        public MqttClientConnectResult Result { get; private set; }
    }
}
