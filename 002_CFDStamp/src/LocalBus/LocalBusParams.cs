/*
 * Empty data contracts with no members, one per local bus call; they all share the LocalBus
 * namespace URI and serialize as empty elements.
 */
using System.Runtime.Serialization;

namespace CFDStamp.LocalBus
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/LocalBus")]
    public class GetInubeDoctos { }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/LocalBus")]
    public class LoginEntryParams { }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/LocalBus")]
    public class LogOutEntryParams { }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/LocalBus")]
    public class GetCFDIEntryParams { }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/LocalBus")]
    public class CallServiceEntryParams { }
}
