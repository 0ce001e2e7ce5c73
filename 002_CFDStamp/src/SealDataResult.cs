/*
 * A plain data carrier for four strings: Certificate, DigitalSeal, CertificateNumber and Version.
 * Each is a get/set property over its own private field with no checks, and all start as null.
 */
using System;
namespace CFDStamp
{
    public class SealDataResult
    {

        public SealDataResult()
        {
        }
        private string _certificate;
        private string _digitalSeal;
        private string _certificateNumber;
        private string _version;

        public string Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }

        public string DigitalSeal
        {
            get { return _digitalSeal; }
            set { _digitalSeal = value; }
        }

        public string CertificateNumber
        {
            get { return _certificateNumber; }
            set { _certificateNumber = value; }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
    }
}
