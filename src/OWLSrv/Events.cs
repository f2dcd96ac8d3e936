/*
 * Defines the event record sent to clients and its EventType categories. Each reference id for
 * system, panel, zone and device travels with a matching text field.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
  /// <summary>
  /// A default Event has Type Unknown (0), DateTime equal to DateTime.MinValue, and null strings.
  /// </summary>
  [Serializable]
  [KnownType(typeof(EventType))]
  [DataContract]
  public struct Event
  {
    [DataMember]
    public long Id;
    [DataMember]
    public EventType Type;
    [DataMember]
    public DateTime DateTime;
    [DataMember]
    public long RefSystem;
    [DataMember]
    public string System;
    [DataMember]
    public long RefPanel;
    [DataMember]
    public string Panel;
    [DataMember]
    public long RefZone;
    [DataMember]
    public string Zone;
    [DataMember]
    public long RefDevice;
    [DataMember]
    public string Device;
    [DataMember]
    public string Description;
    [DataMember]
    public string Details;
  }

  [Serializable]
  [DataContract]
  public enum EventType
  {
    [EnumMember]
    Unknown = 0,
    [EnumMember]
    Alarm = 1,
    [EnumMember]
    Warning = 2,
    [EnumMember]
    Event = 3
  }
}
