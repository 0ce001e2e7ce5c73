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
    using SaciBus;
    using Validator;
    using CFDStamp.Implement.Certificate;
    using System.Security.Cryptography.X509Certificates;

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
