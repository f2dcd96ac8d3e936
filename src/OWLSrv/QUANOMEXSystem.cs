/*
 * Holds one system's connection settings. CommType chooses Serial or TCP, while the IPAddress,
 * Port and SerialCommsParam fields sit side by side with timeout and retry counts.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
  [Serializable]
  [DataContract]
  public struct QUANOMEXSystem
  {
    [DataMember]
    public long Id;
    [DataMember]
    public int SystemNumber;
    /// <summary>
    /// A default record has CommType Serial, since Serial is 0.
    /// </summary>
    [DataMember]
    public SystemComType CommType;
    [DataMember]
    public string IPAddress;
    [DataMember]
    public int Port;
    [DataMember]
    public string SerialCommsParam;
    [DataMember]
    public int CommTimeOut;
    [DataMember]
    public int CommRetries;
    [DataMember]
    public string Description;
    [DataMember]
    public int LoopPresentation;
    [DataMember]
    public int LoopsPerPanel;
  }

  [Serializable]
  [DataContract]
  public enum SystemComType
  {
    [EnumMember]
    Serial = 0,
    [EnumMember]
    TCP = 1
  }
}
