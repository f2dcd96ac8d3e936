/*
 * Holds a named text setting as an Id, a Var name and a string Value.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
namespace Vallator.QUANOMEX.OWLSrv
{
  [Serializable]
  [DataContract]
  public struct Variable
  {
    [DataMember]
    public long Id;
    [DataMember]
    public string Var;
    [DataMember]
    public string Value;
  }
}
