using CFDStamp.Implement;
using CFDStamp.Utilities;
using DSLCommon;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace CFDStamp.Stamping2 {
    using System.Xml.Serialization;
    using System.Web.Services;
    using CFDStamp.Utilities;
    using System.IO.Compression;
    using System.Security.Cryptography.X509Certificates;
    using System.Web;
    using CFDStamp.Interface;
    using SaciBus;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    public delegate void getStampCompletedEventHandler(object sender, getStampCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    public delegate void getCurrentDateTimeCompletedEventHandler(object sender, getCurrentDateTimeCompletedEventArgs e);
}
