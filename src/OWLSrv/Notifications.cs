/*
 * Defines notification rules and their targets. Each NotificationTarget refers back to one
 * Notification through RefNotification, so several targets can share one rule. Each target is
 * tagged Email or SMS by TargetType.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
  [Serializable]
  [DataContract]
  public struct Notification
  {
    [DataMember]
    public long Id;
    [DataMember]
    public string Description;
    [DataMember]
    public bool Disabled;
    [DataMember]
    public bool Alarm;
    [DataMember]
    public bool Warning;
    [DataMember]
    public long RefSystem;
    [DataMember]
    public long RefPanel;
    [DataMember]
    public long RefZone;
    [DataMember]
    public long RefDevice;
  }

  [Serializable]
  [DataContract]
  public struct NotificationTarget
  {
    [DataMember]
    public long Id;
    [DataMember]
    public long RefNotification;
    [DataMember]
    public TargetType Type;
    [DataMember]
    public string Address;
  }

  [Serializable]
  [DataContract]
  public enum TargetType
  {
    [EnumMember]
    Unknown = 0,
    [EnumMember]
    Email = 1,
    [EnumMember]
    SMS = 2
  }
}
