using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using CFDStamp;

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

        public static string MakeSignaturePKI(string originalString, string keyPath, string password)
        {
            throw new NotImplementedException();
        }

        public static string MakeSignaturePKI(string originalString, string keyPath, string password, string digest)
        {
            throw new NotImplementedException();
        }

        public static bool validaSello(string sello, string originalString, X509Certificate2 certificate, string digest)
        {
            throw new NotImplementedException();
        }

        public SealDataResult EncryptPFX(TypeCryptoServiceProvider digest, string password)
        {
            throw new NotImplementedException();
        }

        public Signature ApplySignature(X509Certificate2 certificate, string xml)
        {
            throw new NotImplementedException();
        }
    }
}
