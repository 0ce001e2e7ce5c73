/*
 * Picks the fiscal document class for a stored document by asking the store for its type without a
 * session. CFDI becomes Documents.CFDI and CFD_Doc becomes Documents.CFD, both built from the same
 * index, certificate guid, document guid and control tag. Any other type throws ExceptionDSL with
 * code 12404.
 */
using System;
using CFDStamp.Interface;
using DSLCommon;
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
            MetadataType type = new DigitalStorage.DigitalStorage().GetDocumentTypeWOSession(indexName, guidDocument.ToString());
            switch (type)
            {
                case MetadataType.CFDI:
                    return new Documents.CFDI(indexName, guidCertificate, guidDocument, controlTag);
                case MetadataType.CFD_Doc:
                    return new Documents.CFD(indexName, guidCertificate, guidDocument, controlTag);
                default:
                    throw new ExceptionDSL("El documento " + guidDocument + " de tipo " + type + " no es un comprobante fiscal", "12404");
            }
        }
    }
}
