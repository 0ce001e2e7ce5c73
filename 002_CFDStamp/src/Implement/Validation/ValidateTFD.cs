using System;
using System.Collections.Generic;
using DSLCommon;
using DSLCommon.CFDI;

namespace CFDStamp.Implement.Validation
{
    /// <summary>
    /// Checks the digital tax stamp (TimbreFiscalDigital) of a received document.
    /// </summary>
    public static class ValidateTFD
    {
        public static void validateTFD(List<ValidationItemResult> results, Comprobante comprobante)
        {
            throw new NotImplementedException();
        }

        public static void validateDocumentTFD(List<ValidationItemResult> results, string xml, MetadataType documentType)
        {
            throw new NotImplementedException();
        }
    }
}
