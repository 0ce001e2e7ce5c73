// Stand-in for the application server's SaciEntities library (not part of this project):
// the session a client gets from the security service's Login and hands to the other services.
using System.Runtime.Serialization;

namespace SaciEntities.Sessions
{
    [DataContract]
    public class Session
    {
        [DataMember] public string guid { get; set; }
        [DataMember] public User user { get; set; }
        [DataMember] public Aplication aplication { get; set; }
    }

    [DataContract]
    public class User
    {
        [DataMember] public string name { get; set; }
        [DataMember] public string password { get; set; }
    }

    [DataContract]
    public class Aplication
    {
        [DataMember] public Type type { get; set; }
    }

    /// <summary>Kind of client application that opened the session.</summary>
    public enum Type
    {
        Web,
        WebClient,
        Desktop,
        Digital,
        ADDViewer,
        CFDIContextTest,
        CFDIContextNominas,
        NominaPage,
        SaciPage,
        ExtractorPage,
        ExtractorPageFacturas,
        CancelRetencionesPage
    }
}
