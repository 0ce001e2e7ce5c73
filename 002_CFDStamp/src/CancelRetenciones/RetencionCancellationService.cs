using System.Xml.Serialization;

namespace CFDStamp.CancelRetenciones {
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Web.Services.Protocols;
    using System.Web.Services;
    using DSLCommon;
    using CFDStamp.Utilities;
    using CFDStamp.Implement;
    using System.Runtime.CompilerServices;
    using SecurityManager;
    using Domain.Helper.SSB;
    using SaciBus;
    using Validator;
    using CFDStamp.WSDLCertificate;
    using CFDStamp.Implement.Certificate;
    using System.Security.Cryptography.X509Certificates;
    using SaciLog.SaciLog;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    public delegate void getNamespacesCompletedEventHandler(object sender, getNamespacesCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    public delegate void CancelaCFDSignatureCompletedEventHandler(object sender, CancelaCFDSignatureCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    public delegate void ConsultaFolioCancelacionCompletedEventHandler(object sender, ConsultaFolioCancelacionCompletedEventArgs e);
}
