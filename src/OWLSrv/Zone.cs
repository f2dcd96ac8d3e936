/*
 * Defines a zone record tied to a system through RefSystem. Its Status reuses DeviceStatus, so a
 * default zone reads Normal.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
  [Serializable]
  [KnownType(typeof(DeviceStatus))]
  [DataContract]
  public struct Zone
  {
    [DataMember]
    public long Id;
    [DataMember]
    public long RefSystem;
    [DataMember]
    public int ZoneNumber;
    [DataMember]
    public string Description;
    [DataMember]
    public DeviceStatus Status;
  }
}
