// Stand-in for the application server's SaciEntities library (not part of this project):
// the values a session carries for the company it works on (ObSession, ControlTagSaci).
using System.Runtime.Serialization;

namespace SaciEntities.Sessions.Etc
{
    [DataContract]
    public class ObSession
    {
        [DataMember] public string Guid { get; set; }
        [DataMember] public string User { get; set; }
        [DataMember] public ControlTagSaci ControlTagSaci { get; set; }
    }

    [DataContract]
    public class ControlTagSaci
    {
        /// <summary>Guid of the company, also the name of its index in the document store.</summary>
        [DataMember] public string GuidDSL { get; set; }
        [DataMember] public string Rfc { get; set; }
        [DataMember] public string version { get; set; }
        [DataMember] public SaciEntities.Etc.TimeZone timeZone { get; set; }
        [DataMember] public SaciEntities.Etc.Licenciamiento licenciamiento { get; set; }
    }
}

namespace SaciEntities.Etc
{
    [DataContract]
    public class TimeZone
    {
        [DataMember] public int offset { get; set; }
        [DataMember] public string standardName { get; set; }
    }

    [DataContract]
    public class Licenciamiento
    {
        [DataMember] public string CodigoActivacion { get; set; }
        [DataMember] public string CodigoSitio { get; set; }
        [DataMember] public string CompanyCode { get; set; }
        [DataMember] public string Serial { get; set; }
        [DataMember] public int serviceId { get; set; }
        [DataMember] public string VersionTag { get; set; }
    }
}
