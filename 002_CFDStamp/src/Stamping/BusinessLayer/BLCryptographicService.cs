using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using CFDStamp;
using Mono.Security.Cryptography;

namespace Stamping.BusinessLayer
{
    /// <summary>
    /// Seals original strings with the taxpayer's private key (key file or PFX), signs XML with a
    /// certificate and checks seals.
    /// </summary>
    public class BLCryptographicService
    {
        public enum TypeCryptoServiceProvider
        {
            SHA1,
            SHA256
        }

        private readonly string _password;

        public byte[] PFX { get; set; }

        public string OriginalString { get; set; }

        public BLCryptographicService()
        {
        }

        public BLCryptographicService(string certificatePath, string keyPath, string password)
        {
            _password = password;
        }

        /// <summary>Seal (Base64 RSA signature, SHA-256) of the original string with the SAT key file.</summary>
        public static string MakeSignaturePKI(string originalString, string keyPath, string password)
        {
            return MakeSignaturePKI(originalString, keyPath, password, null);
        }

        /// <summary>
        /// Seal of the original string (UTF-8) with the SAT key file (encrypted PKCS#8 DER) opened with
        /// its password; digest "md5", "sha1", else ("sha2", "sha256", none) SHA-256.
        /// </summary>
        public static string MakeSignaturePKI(string originalString, string keyPath, string password, string digest)
        {
            PKCS8.EncryptedPrivateKeyInfo encrypted = new PKCS8.EncryptedPrivateKeyInfo(File.ReadAllBytes(keyPath));
            byte[] decrypted = new Mono.Security.X509.PKCS12 { Password = password }.Decrypt(encrypted.Algorithm, encrypted.Salt, encrypted.IterationCount, encrypted.EncryptedData);
            RSA key = PKCS8.PrivateKeyInfo.DecodeRSA(new PKCS8.PrivateKeyInfo(decrypted).PrivateKey);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(key.ExportParameters(true));
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(originalString), Digest(digest)));
            }
        }

        /// <summary>Whether the seal is the signature of the original string by the certificate's key.</summary>
        public static bool validaSello(string sello, string originalString, X509Certificate2 certificate, string digest)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(((RSA)certificate.PublicKey.Key).ExportParameters(false));
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(originalString), Digest(digest), Convert.FromBase64String(sello));
                }
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>Seals OriginalString with the key of the PFX; returns the certificate, seal and SAT certificate number.</summary>
        public SealDataResult EncryptPFX(TypeCryptoServiceProvider digest, string password)
        {
            X509Certificate2 certificate = new X509Certificate2(PFX, password, X509KeyStorageFlags.Exportable);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(((RSA)certificate.PrivateKey).ExportParameters(true));
                return new SealDataResult
                {
                    Certificate = Convert.ToBase64String(certificate.RawData),
                    DigitalSeal = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(OriginalString), Digest(digest.ToString()))),
                    CertificateNumber = DSLCommon.Util.getCertNumber(certificate)
                };
            }
        }

        /// <summary>Enveloped XML signature (RSA-SHA256) of the whole document (reference URI "") with the certificate's key.</summary>
        public Signature ApplySignature(X509Certificate2 certificate, string xml)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            SignedXml signedXml = new SignedXml(document) { SigningKey = certificate.PrivateKey };
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            Reference reference = new Reference("") { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();
            return signedXml.Signature;
        }

        private static HashAlgorithm Digest(string name)
        {
            switch ((name ?? "").ToUpperInvariant())
            {
                case "MD5":
                    return MD5.Create();
                case "SHA1":
                    return SHA1.Create();
                default:
                    return SHA256.Create();
            }
        }
    }
}
