/*
 * Produces the text that an XSLT stylesheet generates from an XML document. GetCadenaOriginal
 * picks a stylesheet file name from the document type and version, appends it to a directory
 * prefix, and loads it again on every call. generaCadenaOriginal takes a full stylesheet path and
 * caches the compiled transform in a static dictionary whose keys ignore case. FillTimbreDemo
 * fills a stamp result with fixed placeholder values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DSLCommon;
namespace CFDStamp
{
    public static class ComprobanteXML
    {
        public const string XSLT_ACCOUNTING = "ComprobanteAccounting.xslt";
        public const string XSLT_BRIEF_ACCOUNTING = "ComprobanteBriefAccounting.xslt";

        /// <summary>
        /// pathXSLT is joined to the file name by plain concatenation, so it must end with a
        /// directory separator: "C:\x\" with version "3.3" gives "C:\x\cadenaoriginal_3_3.xslt". A
        /// null or empty path is logged and thrown as error 12024.
        /// </summary>
        public static string GetCadenaOriginal(string pathXSLT, string strToParse, string version, DSLCommon.MetadataType documentType)
        {
            string cad = "";
            if (pathXSLT != null && pathXSLT != "")
            {
                XslCompiledTransform oTrans = new XslCompiledTransform();
                // This default stays for CFD versions other than 3.3, 3.2 and 4.0, for GASTOS
                // versions other than 2.2 and 2.0, and for any other document type. RETENCIONES
                // always replaces it.
                string xslt = "cadenaoriginal_3_0.xslt";
                switch (documentType)
                {
                    case DSLCommon.MetadataType.CFD:
                        if (version == "3.3")
                            xslt = "cadenaoriginal_3_3.xslt";
                        else if (version == "3.2")
                            xslt = "cadenaoriginal_3_2.xslt";
                        else if (version == "4.0")
                            xslt = "cadenaoriginal_4_0.xslt";
                        break;
                    case DSLCommon.MetadataType.GASTOS:
                        if (version == "2.2")
                            xslt = "cadenaoriginal_2_2.xslt";
                        else if (version == "2.0")
                            xslt = "cadenaoriginal_2_0.xslt";
                        break;
                    case DSLCommon.MetadataType.RETENCIONES:
                        if (version == "2.0")
                            xslt = "retenciones_2_0.xslt";
                        else
                            xslt = "retenciones.xslt";

                        break;
                }

                string sPath = pathXSLT + xslt;
                oTrans.Load(sPath);
                StringWriter writerOriginal = new StringWriter();
                XmlReader xreader = XmlReader.Create(new StringReader(strToParse));
                // No stylesheet arguments are passed, and the output is trimmed of surrounding
                // whitespace before it is returned.
                oTrans.Transform(xreader, null, writerOriginal);
                cad = writerOriginal.ToString().Trim();
                writerOriginal.Close();
            }
            else
            {
                Logger.Write(new LogEntry("12024", "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "GetCadenaOriginal", null));
                throw new DSLCommon.ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12024").SaciMessage, "12024");
            }
            return cad;
        }

        // Dictionary to store xslts already loaded to avoid loading them again
        private static volatile ConcurrentDictionary<string, XslCompiledTransform> _xslt = new ConcurrentDictionary<string, XslCompiledTransform>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unlike GetCadenaOriginal, a null or empty path returns "" without an error. Any failure
        /// in loading, parsing or transforming is logged with its stack trace and rethrown as error
        /// 12024 with the original exception kept as the inner exception.
        /// </summary>
        public static string generaCadenaOriginal(string xsltPath, string strToParse)
        {
            string cad = "";
            try
            {
                if (xsltPath != null && xsltPath != "")
                {
                    // If two calls load the same path at once, AddOrUpdate keeps the later
                    // transform, and that one is reused on all following calls.
                    if (!_xslt.ContainsKey(xsltPath))
                    {
                        XslCompiledTransform xslt = new XslCompiledTransform();
                        xslt.Load(xsltPath);
                        _xslt.AddOrUpdate(xsltPath, xslt, (k, v) => { return xslt; });
                    }
                    StringWriter writerOriginal = new StringWriter();
                    XmlReader xreader = XmlReader.Create(new StringReader(strToParse));
                    _xslt[xsltPath].Transform(xreader, null, writerOriginal);
                    cad = writerOriginal.ToString().Trim();
                    writerOriginal.Close();
                }
            }
            catch (Exception ex)
            {
                string strError = DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(ex);
                strError += " || " + ex.StackTrace;
                Logger.Write(new LogEntry("12024 | " + strError, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "generaCadenaOriginal", null));
                throw new DSLCommon.ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12024").SaciMessage, "12024", ex);
            }
            return cad;
        }

        /// <summary>
        /// Replaces any existing TFD object with fixed placeholder values: an all-zero UUID, a
        /// fixed date and fixed seal texts.
        /// </summary>
        public static void FillTimbreDemo(Stamping2.getStampResult aTimbreFiscal)
        {
            aTimbreFiscal.TFD = new Stamping2.TimbreFiscalDigital();
            aTimbreFiscal.TFD.selloCFD = "DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE";
            aTimbreFiscal.TFD.FechaTimbrado = DateTime.Parse("1978-05-05");
            aTimbreFiscal.TFD.selloSAT = "DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE";
            aTimbreFiscal.TFD.UUID = "00000000-0000-0000-0000-000000000000";
            aTimbreFiscal.TFD.version = "1.0";
            aTimbreFiscal.TFD.noCertificadoSAT = "00000000000000000000";
        }
    }
}
