/*
 * Wraps a CFDI stored document so it can be sealed with the issuer's certificate and then stamped,
 * either through a remote SOAP service or with a demo placeholder. Issue and Stamping each detach
 * the addenda, validate through base.ValidateDocument, work on _document, and put the addenda back
 * in a finally block. Issue builds the original string from the validated XML with an XSLT, signs
 * it with the private key written to a temporary file, and stores serial number, seal and public
 * certificate in the document. Stamping converts the document to the service's type, obtains a
 * timbre, and AddTimbreCFDI places it first in Complemento before a final validation. The
 * constructors read the XSLT folder, the timbre XSLT file name, the stamping URL and the proxy
 * settings from configuration.
 */
using DigitalStorage.Documents;
using SaciConfig;
using SaciEntities.Sessions.Etc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using System.Xml;
using static DSLCommon.DSLErrorHandler;
using static Stamping.BusinessLayer.BLCryptographicService;

namespace CFDStamp.Documents
{
  /// <summary>
  /// Descripción breve de CFDI.
  /// </summary>
  public class CFDI : DocumentCFDI, Interface.IFiscalDocument
  {
    #region Variables / Constantes de la Clase

    #region Protegidas

    /// <summary>
    /// variable para el manejo de la ruta del XSLT del CFD generico
    /// </summary>
    protected readonly string _pathXSLT;

    /// <summary>
    /// Almacena la configuración del tag que va dentro de los SOAP de la sesión.
    /// </summary>
    protected readonly ControlTagSaci _controlTag;

    /// <summary>
    /// Identificador del certificado
    /// </summary>
    protected readonly Guid _guidCertificate;

    /// <summary>
    /// variable que almacena la configuración del proxy
    /// </summary>
    protected readonly ConnectionSettings _proxy;

    /// <summary>
    /// variable que almacena la URL donde se ubica el servicio de Timbrado
    /// </summary>
    protected readonly string URLStamping2;

    /// <summary>
    /// Variable para obtener el nombre del archivo del XSLT del timbre fiscal digital
    /// </summary>
    protected readonly string _fileNameTimbreFiscalXSLT;

    /// <summary>
    /// Variable que determina si se usará el ambiente de pruebas o el de producción
    /// </summary>
    protected readonly bool _isDemo;
    #endregion

    #region Privadas

    /// <summary>
    /// Valor alojado del tipo de interface recibido
    /// </summary>
    private SaciEntities.Sessions.Type _appType;
    #endregion

    #endregion

    #region Métodos de la Clase
    /// <summary>
    /// With this constructor, no stamping URL is read and _isDemo is true, so Stamping never calls
    /// the remote service and builds the placeholder timbre instead.
    /// </summary>
    public CFDI(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
      : base (indexName, guidDocument, controlTag.timeZone) 
    {
      this._pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
      this._controlTag = controlTag;
      this._guidCertificate = guidCertificate;

      // Proxy settings are read once here; Stamping applies them only when the result is not null.
      this._proxy = ProxyConfiguration.GetProxyConfiguration();
      this._appType = SaciEntities.Sessions.Type.CFDIContextTest;
      this.URLStamping2 = string.Empty;
      this._fileNameTimbreFiscalXSLT = _config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT");
      this._isDemo = true;
    }

    public CFDI(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag, bool isDemo, SaciEntities.Sessions.Type appType)
      : base(indexName, guidDocument, controlTag.timeZone) 
    {
      this._pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
      this._controlTag = controlTag;
      this._guidCertificate = guidCertificate;

      this._proxy = ProxyConfiguration.GetProxyConfiguration();
      this._appType = appType;
      // Sessions of type CFDIContextNominas use the URLNominas setting; every other app type uses
      // URLAdminPAQ.
      if(appType == SaciEntities.Sessions.Type.CFDIContextNominas)
        this.URLStamping2 = _config.GetValue("Fiscal", "AppSettings", "URLNominas"); 
      else
        this.URLStamping2 = _config.GetValue("Fiscal", "AppSettings", "URLAdminPAQ");

      this._fileNameTimbreFiscalXSLT = _config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT");
      this._isDemo = isDemo;
    }

    /// <summary>
    /// Passes an already built Comprobante to the base constructor; the rest of the setup matches
    /// the constructor above.
    /// </summary>
    public CFDI(string indexName, Guid guidCertificate, Guid guidDocument, 
      DSLCommon.CFDI.Comprobante document, ControlTagSaci controlTag, bool isDemo, SaciEntities.Sessions.Type appType)
      : base (indexName, guidDocument, document, controlTag.timeZone) 
    {
      this._pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
      this._controlTag = controlTag;
      this._guidCertificate = guidCertificate;

      this._proxy = ProxyConfiguration.GetProxyConfiguration();
      this._appType = appType;
      if(appType == SaciEntities.Sessions.Type.CFDIContextNominas)
        this.URLStamping2 = _config.GetValue("Fiscal", "AppSettings", "URLNominas");
      else
        this.URLStamping2 = _config.GetValue("Fiscal", "AppSettings", "URLAdminPAQ");
      this._fileNameTimbreFiscalXSLT = _config.GetValue("Fiscal", "AppSettings", "fileNameTimbreFiscalXSLT");
      this._isDemo = isDemo;
    }

    #region IFiscalDocument Members

    /// <summary>
    /// Emite el CFDI (No Hace Timbrado con PAC)
    /// </summary>
    /// <param name="password">Contraseña de llave privada (Cifrada Internamente)</param>
    public void Issue(string password)
    {
      // A new addenda object is always created so the finally block can test addenda.Any whether
      // or not the document had one; detaching it keeps the addenda out of the validated XML and
      // the original string.
      DSLCommon.CFDI.ComprobanteAddenda addenda = new DSLCommon.CFDI.ComprobanteAddenda();
      if (this._document.Addenda != null)
      {
        addenda.Any = this._document.Addenda.Any;
        this._document.Addenda = null;
      }

      // The finally block restores the addenda even when validation or sealing throws.
      try
      {
        // Validation returns the serialized XML in xmlValid, which feeds the original string; any
        // error aborts with code 12023 before the certificate is touched.
        DSLCommon.ValidateXMLResponse valXMLRes = base.ValidateDocument(this._controlTag.timeZone);
        if (valXMLRes.HasError)
        {
          throw new DSLCommon.ExceptionDSL(valXMLRes.GetErrorMessageFromArray(valXMLRes.ErrorMessage), "12023");
        }

        // Surrounding whitespace and any U+FEFF byte order mark characters are removed so they
        // never reach the XSLT transformation.
        string xml = valXMLRes.xmlValid;
        string comprobanteOriginalString = this.GetOriginalString(
          xml.Trim().Replace("\uFEFF", ""));

        DigitalStorage.Documents.DocumentCertificate certificate = 
          new DigitalStorage.Documents.DocumentCertificate(this._indexName, this._guidCertificate, this._document.Emisor.rfc);

        // The stored certificate record supplies the Base64 private key, the serial number and the
        // public certificate used below.
        DSLCommon.Certificado existingCertificate = (DSLCommon.Certificado)certificate.GetDocument();

        // The password is checked here; an error aborts with code 12001 before any temporary file
        // is written.
        DSLCommon.ValidateCerResponse valCerRes = certificate.ValidateDocument(password);
        if (valCerRes.HasError)
        {
          throw new DSLCommon.ExceptionDSL(
            valCerRes.GetErrorMessageFromArray(valCerRes.ErrorMessage), "12001");
        }
      
        //Strings a emplear
        Guid tmp_guid = System.Guid.NewGuid();
        // Both temporary names share one new Guid, so concurrent calls get distinct files;
        // File.Delete resolves these relative names against the current directory.
        string tmp_key_name = tmp_guid.ToString() + ".key";
        string tmp_xml_name = tmp_guid.ToString() + ".xml";

        try
        {
          string tmp_seal = "";

          //Guardamos el atributo Key del certificado en un archivo temporal
          byte[] key_bin = System.Convert.FromBase64String(existingCertificate.LlavePrivada);
          // A malformed Base64 key throws here and reaches the catch below; File.Delete in the
          // finally does not throw for a file that was never created.
          DSLCommon.MakeCert.WriteCertificate(tmp_key_name, key_bin);

          //Guardamos el XML del comprobante en un archivo temporal
          DSLCommon.Utilities.FileUtils xmlFile;
          xmlFile = new DSLCommon.Utilities.FileUtils("", tmp_xml_name);
          xmlFile.Write(xml);


          //Obtenemos el sello del documento
          tmp_seal = MakeSignaturePKI(comprobanteOriginalString, tmp_key_name, password);

          //Escribimos en el documento
          this._document.noCertificado = existingCertificate.CertificateInf.SerialNumber;
          // Serial number, seal and certificate are only written after MakeSignaturePKI returns,
          // so a signing failure leaves the previous values in the document.
          this._document.sello = tmp_seal;
          this._document.certificado = existingCertificate.LlavePublica;
        }
        catch (System.Exception e)
        {
          // Logs the detailed message and stack trace under the ExceptionHandling category, then
          // rethrows.
          Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
            new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(GetDetailErrorMessageExeption(e) + " || " + e.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "CFDI.Issue", null));
          throw e;
        }
        finally
        {
          //Borramos los archivos temporales utilizados.
          System.IO.File.Delete(tmp_key_name);
          // Deleting in finally keeps the decoded private key from remaining on disk after success
          // or failure.
          System.IO.File.Delete(tmp_xml_name);
        }
      }
      finally
      {
        if(addenda.Any != null) this._document.Addenda = addenda;
      }
    }

    /// <summary>
    /// Obtains a Timbre Fiscal Digital for the already sealed document, from the remote service or
    /// as a demo placeholder, and attaches it to Complemento.
    /// </summary>
    public void Stamping()
    {
      DSLCommon.CFDI.ComprobanteAddenda addenda = new DSLCommon.CFDI.ComprobanteAddenda();
      if (this._document.Addenda != null)
      {
        addenda.Any = this._document.Addenda.Any;
        this._document.Addenda = null;
      }

      try
      {
        DSLCommon.ValidateXMLResponse valXMLRes = base.ValidateDocument(this._controlTag.timeZone);
        if (valXMLRes.HasError)
        {
          throw new DSLCommon.ExceptionDSL(valXMLRes.GetErrorMessageFromArray(valXMLRes.ErrorMessage), "12023");
        }

        // Converts by serializing to XML and deserializing into the service's Comprobante, so both
        // types must share a compatible XML shape; the addenda is already detached and is not
        // sent.
        Stamping2.Comprobante comprobante = DSLCommon.Serializer.DeserializeObject<Stamping2.Comprobante>(DSLCommon.Serializer.SerializeObject<DSLCommon.CFDI.Comprobante>(this._document));

        Stamping2.ControlTag stampControlTag = new GetStampedControlTag().getStampedControlTag(this._controlTag);

        Stamping2.getStampResult result = new Stamping2.getStampResult();

        // Outside demo mode the client URL comes from the constructor; with the default
        // constructor it would be empty, but that constructor also forces demo mode.
        if(!_isDemo)
        {
          Stamping2.Britevex stampingClient = new Stamping2.Britevex();

          stampingClient.Url = this.URLStamping2;
          if(this._proxy != null)
          {
            // The proxy gets both address and credentials from the same settings object.
            stampingClient.Proxy = new WebProxy(this._proxy.Server, this._proxy.Port);
            stampingClient.Proxy.Credentials = new NetworkCredential(this._proxy.User, this._proxy.Password);
          }

          try
          {
            //Ejecutamos el método de retimbrado
            result = stampingClient.getStamp(comprobante, stampControlTag);
          }
          catch (Exception ex)
          {
            try
            {
              // Only SOAP faults carrying a Detail element have that detail logged under "Detail
              // Pac"; a failure while logging is swallowed so the original exception is still
              // translated below.
              if (ex is SoapException)
              {
                SoapException soapException = ex as SoapException;

                if (soapException.Detail != null)
                {
                
                  Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                    new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(soapException.Detail.InnerText, 
                    "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                }

              }
            }
            catch (Exception ex2)
            {
              Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("NoCatched: " + ex2.Message);
            }

            // Example: "E301 - Invalid seal" splits into code "E301", mapped through
            // DSLErrorConvert, and message "Invalid seal"; only the text between the first and
            // second dash becomes the message. Messages without a dash get code 1100.
            if (ex.Message.Contains("-"))
            {
              string[] msg = ex.Message.Split('-');
              string code = msg[0].Trim();

              throw new DSLCommon.ExceptionDSL(msg[1].Trim(), DSLErrorConvert(code).Code, ex.InnerException);
            }
            else
            {
              throw new DSLCommon.ExceptionDSL(ex.Message, "1100", ex.InnerException);
            }
          }
        }
        else
        {
          // Demo mode fills fixed placeholder values so adding the timbre and revalidating run
          // without contacting the service.
          result.TFD = new Stamping2.TimbreFiscalDigital();
          result.TFD.selloCFD = "DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE";
          result.TFD.FechaTimbrado = DateTime.Parse("1978-05-05");
          result.TFD.selloSAT = "DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DEMO-demo-DE";
          result.TFD.UUID = "00000000-0000-0000-0000-000000000000";
          result.TFD.version = "1.0";
          result.TFD.noCertificadoSAT = "00000000000000000000";
        }
      
        // Any error while attaching the timbre or revalidating, including a 12023 validation
        // error, is logged and rethrown with code 12498 carrying only the message.
        try
        {
          //Decodifica la respuesta.
          this.AddTimbreCFDI(result.TFD);

          // This validation runs with the timbre already inside Complemento, so the schema check
          // covers it too.
          DSLCommon.ValidateXMLResponse vRes = base.ValidateDocument(this._controlTag.timeZone);

          if (vRes.HasError)
          {
            throw new DSLCommon.ExceptionDSL(vRes.GetErrorMessageFromArray(vRes.ErrorMessage), "12023");
          }
        }
        catch(Exception ex)
        {
          Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
                  new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(GetDetailErrorMessageExeption(ex) + " || " + ex.StackTrace,
                  "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Stamping", null));

          throw new DSLCommon.ExceptionDSL(ex.Message, "12498");
        }
      }
      finally
      {
        if(addenda.Any != null) this._document.Addenda = addenda;
      }
    }

    /// <summary>
    /// Regresa la cadena original del comprobante
    /// </summary>
    /// <param name="xml">String del CFD</param>
    /// <returns>String</returns>
    public string GetOriginalString(string xml)
    {
      // The transformation is selected from the XSLT folder, the document version and the CFDI_Doc
      // metadata type.
      return ComprobanteXML.GetCadenaOriginal(this._pathXSLT, xml, this._document.version, DSLCommon.MetadataType.CFDI_Doc);
    }

    /// <summary>
    /// Regresa la cadena original del comprobante a timbrar
    /// </summary>
    /// <returns>String</returns>
    public string GetOriginalStringComprobante()
    {
      // Unlike Issue, this serializes _document as it stands, so an attached addenda is not
      // detached first.
      return this.GetOriginalString(DSLCommon.FiscalDocumentSerializer.SerializeComprobante(this._document, this._controlTag.timeZone));
    }

    /// <summary>
    /// Regresa la cadena original del timbre fiscal
    /// </summary>
    /// <param name="xml">String del XML del CFD timbrador</param>
    /// <returns>string</returns>
    public string GetOriginalStringTimbreFiscal(string xml)
    {
      // The timbre XSLT is found by joining the configured folder with the configured file name.
      return ComprobanteXML.generaCadenaOriginal(
        Path.Combine(this._pathXSLT, this._fileNameTimbreFiscalXSLT), xml);
    }

    /// <summary>
    /// Either returns true or throws code 12027 with its Saci message, so callers never see false.
    /// </summary>
    public bool Validate72hrs(int offset)
    {
      // The document date, the app type chosen at construction and the caller's offset decide the
      // result.
      bool res = Validations.Validate72hrs.validaFechaEmisionMenorServidorYMenor72H(this._document.fecha, this._appType, offset);

      if (!res)
      {
        throw new DSLCommon.ExceptionDSL(DSLErrorConvert("12027").SaciMessage, "12027");
      }

      return res;
    }

    #endregion

    #region Methods IFiscalDocument Helpers

    /// <summary>
    /// Función para volcar los datos del timbre fiscal digital dentro del XML de DigitalStorage.
    /// </summary>
    /// <param name="timbre">Timbre Fiscal Digital</param>
    private void AddTimbreCFDI(Stamping2.TimbreFiscalDigital timbre)
    {
      // Builds the new Complemento contents in order, with the timbre first.
      List<XmlElement> collExtensions = new List<XmlElement>();

      
      // The service's timbre is serialized with the session time zone and deserialized into the
      // DSLCommon type, which GetXMLTimbreFiscal turns into an XmlElement.
      DSLCommon.CFDI.TimbreFiscalDigital realTimbre = DSLCommon.Serializer.DeserializeObject<DSLCommon.CFDI.TimbreFiscalDigital>(DSLCommon.FiscalDocumentSerializer.SerializeTimbreFiscalDigital<Stamping2.TimbreFiscalDigital>(timbre, this._controlTag.timeZone));

      XmlElement xmlTimbre = GetXMLTimbreFiscal(realTimbre);

      collExtensions.Add(xmlTimbre);

      // Existing complement elements are kept after the timbre; for example, [A, B] becomes
      // [timbre, A, B], and an empty array adds nothing.
      if (this._document.Complemento != null && this._document.Complemento.Any != null 
        && this._document.Complemento.Any.Length > 0)
      {
      	collExtensions.AddRange(this._document.Complemento.Any);
      }

      // Creates Complemento when absent so the assignment below cannot fail.
      if (this._document.Complemento == null)
        this._document.Complemento = new DSLCommon.CFDI.ComprobanteComplemento();

      this._document.Complemento.Any = collExtensions.ToArray();
    }

    /// <summary>
    /// Obtiene el XmlElement correspondiente a el timbre fiscal digital
    /// </summary>
    /// <param name="timbrado">Timbre fiscal digital</param>
    /// <returns>Xmlelement correspondiente al timbre fiscal</returns>
    public XmlElement GetXMLTimbreFiscal(DSLCommon.CFDI.TimbreFiscalDigital timbrado)
    {
      XmlDocument document = new XmlDocument();
      // The element returned belongs to this new XmlDocument, which is created for each call.
      document.LoadXml(DSLCommon.FiscalDocumentSerializer.SerializeTimbreFiscalDigital(timbrado, this._controlTag.timeZone));
      return document.DocumentElement;
    }
    
    /// <summary>
    /// Obtener el timbre fiscal digital del comprobante
    /// </summary>
    public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
    {
      // Stays null until a matching element is found while scanning Complemento.
      XmlElement xmlTimbre = null;

      if (this._document.Complemento != null && this._document.Complemento.Any != null)
      {
        foreach (System.Xml.XmlElement xmlEl in this._document.Complemento.Any)
        {
          // Names are compared in lower case, so the timbre is found with or without the tfd
          // prefix and in any letter case; when several match, the last one wins.
          switch (xmlEl.Name.ToLower())
          {
            case "tfd:timbrefiscaldigital":
            case "timbrefiscaldigital":
              xmlTimbre = xmlEl;
              break;
          }
        }
      }

      //Convirtiendo TFD a DSLCommon.CFDI.TimbreFiscalDigital
      return DSLCommon.Serializer.DeserializeObject<DSLCommon.CFDI.TimbreFiscalDigital>(xmlTimbre.OuterXml);
    }

    #endregion

    #endregion
  }
}
