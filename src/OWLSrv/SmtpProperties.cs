/*
 * Holds SMTP server settings as a WCF data contract. User and Password sit beside the
 * Autentication flag, and UseSSL is a separate switch.
 */
using System.Runtime.Serialization;
using System.ServiceModel;


namespace Vallator.QUANOMEX.OWLSrv
{
  [DataContract]
  public struct SmtpProperties
  {    
    [DataMember]
    public string Address;
    [DataMember]
    public int Port;
    [DataMember]
    public string From;
    [DataMember]
    public string FromName;
    [DataMember]
    public bool Autentication;
    [DataMember]
    public string User;
    [DataMember]
    public string Password;
    [DataMember]
    public bool UseSSL;
  }
}
