/*
 * Defines map records and the icons placed on them. A MapIcon refers to its map through RefMap and
 * carries RefTo tagged by a MapTypeRef kind. A MapLocal refers to another map through ParentMapId.
 * MapIconStatus lists icon states from Ok to SoftDisabled.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
  [Serializable]
  [DataContract]
  public struct MapLocal
  {
    [DataMember]
    public long Id;
    [DataMember]
    public string MapName;
    [DataMember]    
    public string MapImage;
    [DataMember]
    public bool IsDefault;
    [DataMember]
    public long ParentMapId;
    [DataMember]
    public int Scale;
  }

  [Serializable]
  [DataContract]
  public struct MapIcon
  {
    [DataMember]
    public long Id;
    [DataMember]
    public string MapIconName;
    [DataMember]
    public long RefMap;
    [DataMember]
    public long RefTo;
    /// <summary>
    /// TypeRef tags RefTo with one of the MapTypeRef kinds. A default icon has TypeRef None (0) and
    /// RefTo 0.
    /// </summary>
    [DataMember]
    public MapTypeRef TypeRef;
    [DataMember]
    public int X;
    [DataMember]
    public int Y;
    [DataMember]
    public int Scale;
    [DataMember]
    public int LabelOptions;
  }

  [Serializable]
  [DataContract]
  public enum MapIconStatus
  {
    [EnumMember]
    Ok = 0,
    [EnumMember]
    Warning = 1,
    [EnumMember]
    Alarm = 2,
    [EnumMember]
    Disabled = 3,
    [EnumMember]
    SoftDisabled = 4
  }

  [Serializable]
  [DataContract]
  public enum MapTypeRef
  {
    [EnumMember]
    None = 0,
    [EnumMember]
    Map = 1,
    [EnumMember]
    Device = 2,
    [EnumMember]
    Zone = 3,
    [EnumMember]
    Panel = 4
  }
}
