/*
 * Defines user records and access levels. A default User has AccessLevel None (0) and Active
 * false.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
[Serializable]
[KnownType(typeof(UserAccessLevel))]
[DataContract]
  public struct User
  {
    [DataMember]
    public long Id;
    [DataMember]
    public string Name;
    [DataMember]
    public string Password;
    [DataMember]
    public UserAccessLevel AccessLevel;
    [DataMember]
    public string Observations;
    [DataMember]
    public bool Active;
  }

  [Serializable]
  [DataContract]
  public enum UserAccessLevel
  {
    [EnumMember]
    None       = 0,
    [EnumMember]
    Operator   = 10,
    [EnumMember]
    Engineer   = 20,
    [EnumMember]
    Administrator = 100
  }
}
