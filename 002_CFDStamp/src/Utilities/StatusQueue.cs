using CFDStamp.Implement;
using DSLCommon;
using DSLCommon.CFDI;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Xml.Schema;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using System.Xml.XPath;
using CFDStamp.Utilities;

namespace CFDStamp.Utilities
{
    /// <summary>
    /// Estatus del mensaje
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public enum StatusQueue
    {
        /// <summary>
        /// Procesando
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        Working = 0,
        /// <summary>
        /// Fallido
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        Failed = 1,
        /// <summary>
        /// Terminado
        /// </summary>
        [System.Runtime.Serialization.EnumMember]
        Finished = 2,
    }
}
