/*
 * Holds MQTT broker connection settings as a WCF data contract. A default instance has Enabled
 * false, Port 0 and null strings.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
  [DataContract]
  public struct MqttProperties
  {
    [DataMember]
    public bool Enabled;
    [DataMember]
    public string Address;
    [DataMember]
    public int Port;
    [DataMember]
    public string User;
    [DataMember]
    public string Password;
    [DataMember]
    public bool UseTLS;
    [DataMember]
    public string Topic;
  }
}
