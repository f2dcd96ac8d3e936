/*
 * Defines the licence record passed over WCF as a data contract, with text identity fields, a
 * deadline and several plain integer codes.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Vallator.QUANOMEX.OWLSrv
{
  [Serializable]
  [DataContract]
  public struct Licence
  {
    [DataMember]
    public long Id;
    [DataMember]
    public string AppType;
    [DataMember]
    public string AppID;
    [DataMember]
    public string ClientName;
    [DataMember]
    public string AppVersion;
    [DataMember]
    public string Limits;
    /// <summary>
    /// When left unset, this is DateTime.MinValue, the value a default Licence carries.
    /// </summary>
    [DataMember]
    public DateTime Deadline;
    [DataMember]
    public string LicenceKey;
    [DataMember]
    public int PoolTime;
    [DataMember]
    public int Command;
    [DataMember]
    public int LicStatus;
    [DataMember]
    public int LicType;
  }
}
