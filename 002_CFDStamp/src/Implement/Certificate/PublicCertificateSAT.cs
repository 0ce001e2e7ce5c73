using System;
using DSLCommon;

namespace CFDStamp.Implement.Certificate
{
    /// <summary>
    /// SAT's public certificates (CSD and FIEL): checks one and looks one up by serial number.
    /// </summary>
    public static class PublicCertificateSAT
    {
        public static ValidatePublicCerResponse validateCertificate(string certificate)
        {
            throw new NotImplementedException();
        }

        public static CertificadoPublico ParserPublicCertificate(string certificate)
        {
            throw new NotImplementedException();
        }

        public static CertificadoPublico SearchPublicCerSATBySerie(string serialNumber)
        {
            throw new NotImplementedException();
        }
    }
}
