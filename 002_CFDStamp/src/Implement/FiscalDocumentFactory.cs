using System;
using CFDStamp.Interface;
using SaciEntities.Sessions.Etc;

namespace CFDStamp.Implement
{
    /// <summary>
    /// Creates the fiscal document class that matches the type of a stored document.
    /// </summary>
    public class FiscalDocumentFactory
    {
        public IFiscalDocument CreateDocument(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
        {
            throw new NotImplementedException();
        }
    }
}
