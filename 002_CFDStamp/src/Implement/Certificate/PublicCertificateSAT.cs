using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CFDStamp.Implement.Validation;
using DSLCommon;
using SaciEntities.Indexer;

namespace CFDStamp.Implement.Certificate
{
    /// <summary>
    /// SAT's public certificates (CSD and FIEL): checks one and looks one up by serial number.
    /// The public certificates SAT has issued (the taxpayers' and the PACs') are kept in the
    /// document store, in SAT's own index (named by SAT's RFC), as "Certificado" documents with
    /// the terms "serial" and "certificate" (Base64).
    /// </summary>
    public static class PublicCertificateSAT
    {
        public static readonly string INDEX_SAT = ValidateReception.SAT_RFC;

        /// <summary>
        /// The certificate as SAT keeps it; an error whose message starts with "160408" when SAT
        /// does not know it.
        /// </summary>
        public static ValidatePublicCerResponse validateCertificate(string certificate)
        {
            string serial = DSLCommon.Util.getCertNumber(new X509Certificate2(Convert.FromBase64String(certificate)));
            CertificadoPublico found = SearchPublicCerSATBySerie(serial);
            if (found == null)
                throw new ExceptionDSL("160408 - El certificado " + serial + " no se encuentra en los registros del SAT", "160408");
            return new ValidatePublicCerResponse { CertificadoPublico = found.LlavePublica };
        }

        /// <summary>
        /// A certificate in Base64: its serial number, whether a test authority issued it, and its
        /// kind: a FIEL (Certificado) may also encipher, a CSD (Sello) only signs.
        /// </summary>
        public static CertificadoPublico ParserPublicCertificate(string certificate)
        {
            X509Certificate2 x509 = new X509Certificate2(Convert.FromBase64String(certificate));
            X509KeyUsageExtension usage = x509.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            bool fiel = usage != null && (usage.KeyUsages & (X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyAgreement)) != 0;
            return new CertificadoPublico
            {
                LlavePublica = certificate,
                CertificateSATType = fiel ? CertificateSATType.Certificado : CertificateSATType.Sello,
                CertificateInf = new CertificateInformation
                {
                    SerialNumber = DSLCommon.Util.getCertNumber(x509),
                    IsTestingCertificate = x509.Issuer.IndexOf("prueba", StringComparison.OrdinalIgnoreCase) >= 0
                }
            };
        }

        /// <summary>The public certificate of that serial number in SAT's index; null when it is not there.</summary>
        public static CertificadoPublico SearchPublicCerSATBySerie(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
                return null;
            QueryViewerRows rows = new DigitalStorage.DigitalStorage().SearchDocument(INDEX_SAT, "\"type:Certificado\" \"serial:" + serialNumber + "\"");
            string row = rows.rows.FirstOrDefault();
            if (row == null)
                return null;
            string guid = System.IO.Path.GetFileNameWithoutExtension(row);
            Certificado certificado = (Certificado)new DigitalStorage.Documents.DocumentCertificate(INDEX_SAT, new Guid(guid), ValidateReception.SAT_RFC).GetDocument();
            return ParserPublicCertificate(certificado.LlavePublica);
        }
    }
}
