/*
 * Produces a digital seal for a string using a PFX certificate and its password through
 * BLCryptographicService. The constructor configures the service once. Each SealData call sets the
 * input text, signs with SHA1, and copies the certificate, seal and certificate number into a new
 * result.
 */
using System;
using DSLCommon;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Stamping.BusinessLayer;
using System.Diagnostics;
using Validator;

namespace CFDStamp.Utilities
{
    public class SealDocument
    {
      
        protected readonly BLCryptographicService _cryptoService;
        private string _password;

        public SealDocument(string password, byte[] PFX)
        {
            // The password goes to the service here and is passed again to EncryptPFX on every
            // SealData call.
            _cryptoService = new BLCryptographicService("", "", password);
            _cryptoService.PFX = PFX;
            _password = password;
            
        }

        public SealDataResult SealData(string data)
        {
                SealDataResult objResult = new SealDataResult();
                try
                {
                    _cryptoService.OriginalString = data;
                    SealDataResult result = _cryptoService.EncryptPFX(BLCryptographicService.TypeCryptoServiceProvider.SHA1, _password);
                    objResult.Certificate = result.Certificate;
                    objResult.DigitalSeal = result.DigitalSeal;
                    objResult.CertificateNumber = result.CertificateNumber;
                }
                catch (Exception ex)
                {
                    // Any failure is logged in category ExceptionHandling with Error severity and
                    // title SealData. It is then replaced by an ExceptionDSL with code 12025, so
                    // the original exception survives only in the log.
                    Logger.Write(new LogEntry(DSLErrorHandler.GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace,
                                    "ExceptionHandling",
                                    1,
                                    1,
                                    TraceEventType.Error,
                                   "SealData",
                                    null));
                    throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12025").SaciMessage, "12025");

                }

                return objResult;
        }
    }
}
