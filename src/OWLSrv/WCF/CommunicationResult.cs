/*
 * Lists the result codes Ok, Error, ConectionError and ClientRejected. A default value is Ok (0).
 */
using System.Runtime.Serialization;

namespace Vallator.QUANOMEX.OWLSrv.WCF
{
  [DataContract]
  public enum CommunicationResult
  {
    [EnumMember]
    Ok = 0,
    [EnumMember]
    Error = 1,
    [EnumMember]
    ConectionError = 2,
    [EnumMember]
    ClientRejected = 3
  }
}
