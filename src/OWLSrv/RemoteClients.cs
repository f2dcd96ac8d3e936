/*
 * Defines two client records. AuthorizedClient stores a UUID with a last access time, and
 * RemoteClientInfo carries a UUID, a version and an IP address.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
  [Serializable]
  [DataContract]
  public struct AuthorizedClient
  {
    [DataMember]
    public long Id;
    [DataMember]
    public string UUID;
    [DataMember]
    public DateTime LastAccess;
  }

  [Serializable]
  [DataContract]
  public struct RemoteClientInfo
  {   
    [DataMember]
    public string UUID;
    [DataMember]
    public string Version;
    [DataMember]
    public string IPAddress;
  }
}
