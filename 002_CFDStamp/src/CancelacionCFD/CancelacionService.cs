using System.Xml.Serialization;

namespace CFDStamp.CancelacionCFD
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    public delegate void CancelaCFDSignatureCompletedEventHandler(object sender, CancelaCFDSignatureCompletedEventArgs e);
}
