namespace CFDStamp.CancelacionCFDISV {
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Web.Services.Protocols;
    using System;
    using System.Web.Services;
    using CFDStamp.Utilities;
    using System.Xml;
    using CFDStamp.Implement.Certificate;
    using System.Security.Cryptography.X509Certificates;
    using CFDStamp.Implement;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    public delegate void CancelaCFDCompletedEventHandler(object sender, CancelaCFDCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1064.2")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum TimeZoneOffset {

        /// <remarks/>
        ZonaCentro,

        /// <remarks/>
        ZonaPacífico,

        /// <remarks/>
        Zona_Noroeste,
    }
}
