using DigitalStorage.Documents;
using SaciConfig;
using SaciEntities.Sessions.Etc;
using System;
using System.Security.Cryptography.X509Certificates;
using Stamping.BusinessLayer;
using DSLCommon.Utilities;
using System.IO;

namespace CFDStamp.Documents
{
  /// <summary>
  /// Descripción breve de DoctoDigital_1_0.
  /// </summary>
  public class DoctoDigital_1_0 : DigitalStorage.Documents.DocumentDoctoDigital_1_0, Interface.IFiscalDocument, DoctoDigital.DoctoDigitalBase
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
    /// variable que almacena el identificador del certificado que se usará para sellar el documento digital.
    /// </summary>
    protected Guid _guidCertificate;
    /// <summary>
    /// This file name is combined with the configured PathXSLT folder to build the original string.
    /// </summary>
    public const string kFileNameXSLT = "DoctoDigital_1_0.xslt";
    #endregion

    #endregion
    #region Métodos de la Clase
    public DoctoDigital_1_0(
      string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
      : base(indexName, guidDocument, controlTag.timeZone)
    {
      this._pathXSLT = this._config.GetValue("Fiscal", "AppSettings", "PathXSLT");
      this._controlTag = controlTag;
      this._guidCertificate = guidCertificate;
    }

    /// <summary>
    /// This constructor leaves _guidCertificate at its default. Issue(Guid, string) assigns it,
    /// which is why the field is not readonly.
    /// </summary>
    public DoctoDigital_1_0(
        string indexName, Guid guidDocument, DSLCommon.CFDI.DoctoDigital_1_0 document, ControlTagSaci controlTag)
      : base(indexName, guidDocument, document, controlTag.timeZone)
    {
      this._pathXSLT = this._config.GetValue("Fiscal", "AppSettings", "PathXSLT");
      this._controlTag = controlTag;
    }

    public DoctoDigital_1_0(
        string indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFDI.DoctoDigital_1_0 document,
        ControlTagSaci controlTag)
      : base(indexName, guidDocument, document, controlTag.timeZone)
    {
      this._pathXSLT = this._config.GetValue("Fiscal", "AppSettings", "PathXSLT");
      this._controlTag = controlTag;
      this._guidCertificate = guidCertificate;
    }

    private const string STR_COMPANY = "company";
    private const string STR_SESSION = "session";

    #region IFiscalDocument Members

    /// <summary>
    /// Emite (sella) el documento digital (sin timbrado con PAC)
    /// </summary>
    /// <param name="password">Contraseña de llave privada (Cifrada Internamente)</param>
    public void Issue(string password)
    {
      try
      {
        DSLCommon.ValidateXMLResponse valXMLRes = base.ValidateDocument(this._controlTag.timeZone);
        if (valXMLRes.HasError)
        {
          throw new DSLCommon.ExceptionDSL(valXMLRes.GetErrorMessageFromArray(valXMLRes.ErrorMessage), "12023");
        }

        string xml = valXMLRes.xmlValid;
        string comprobanteOriginalString = this.GetOriginalString(
          xml.Trim().Replace("\uFEFF", ""));

        // 2019-03-07. Se debe firmar con la combinación de RFCRepresentanteLegal, serial del certificado si existe, en caso contrario RFC emisor.
        string rfc = (this._document.Emisor.ERepresentanteLegal != null) ? this._document.Emisor.ERepresentanteLegal.ERFCRep : this._document.Emisor.ERFC;

        /*
        S2. Cambio para que se valide si el usuario tiene o no el certificado completo.
        */
        DSLCommon.ValidateCerResponse valCerRes = new DSLCommon.ValidateCerResponse();
        DSLCommon.Certificado existingCertificate = new DSLCommon.Certificado();

        // The match is an exact, case-sensitive "Lucene". Lucene stores read and validate the
        // certificate through DigitalStorage. Any other store fetches the complete certificate
        // without a session and validates it through StorageBaseEntities.
        if (DigitalStorage.StorageTypeList.getActualStorageName(this._indexName, STR_COMPANY, false).Equals("Lucene"))
        {
          DigitalStorage.Documents.DocumentCertificate certificate =
            new DigitalStorage.Documents.DocumentCertificate(this._indexName, this._guidCertificate, rfc);

          existingCertificate = (DSLCommon.Certificado)certificate.GetDocument();

          valCerRes = certificate.ValidateDocument(password);
        }
        else
        {
          existingCertificate = new DigitalStorage.DigitalStorage().getCertificateCompleteWOSession(
                    this._indexName, this._guidCertificate.ToString(), rfc);

          StorageBaseEntities.DocumentCertificate certificateSBE =
            new StorageBaseEntities.DocumentCertificate(this._indexName, this._guidCertificate, rfc, existingCertificate);

          certificateSBE.GetDocument();
          valCerRes = certificateSBE.ValidateDocument(password);
        }


        if (valCerRes.HasError)
        {
          throw new DSLCommon.ExceptionDSL(
            valCerRes.GetErrorMessageFromArray(valCerRes.ErrorMessage), "12001");
        }

        //Strings a emplear 
        Guid tmp_guid = System.Guid.NewGuid();

        // Each call gets a GUID, so parallel issues use distinct key and XML files. Both files are
        // removed in the finally below.
        string tmp_key_name = tmp_guid + ".key";
        string tmp_xml_name = tmp_guid + ".xml";

        try
        {
          string tmp_seal = "";

          //Guardamos el atributo Key del certificado en un archivo temporal
          byte[] key_bin = System.Convert.FromBase64String(existingCertificate.LlavePrivada);
          DSLCommon.MakeCert.WriteCertificate(tmp_key_name, key_bin);

          //Guardamos el XML del comprobante en un archivo temporal
          DSLCommon.Utilities.FileUtils xmlFile;
          xmlFile = new DSLCommon.Utilities.FileUtils("", tmp_xml_name);
          xmlFile.Write(xml);


          //Obtenemos el sello del documento
          tmp_seal = Stamping.BusinessLayer.BLCryptographicService.MakeSignaturePKI(comprobanteOriginalString, tmp_key_name, password, "sha2");

          //Escribimos en el documento
          this._document.NumCert = existingCertificate.CertificateInf.SerialNumber;
          this._document.Firma = tmp_seal;
          this._document.Cert = existingCertificate.LlavePublica;
        }
        catch (System.Exception e)
        {
          Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
            new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(e) + " || " + e.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "DoctoDigital.Issue", null));
          throw e;
        }
        finally
        {
          //Borramos los archivos temporales utilizados.
          System.IO.File.Delete(tmp_key_name);
          System.IO.File.Delete(tmp_xml_name);
        }
        // The document is revalidated once Firma, NumCert and Cert are set, so a seal that breaks
        // the schema fails here.
        DSLCommon.ValidateXMLResponse valXMLResSealed = base.ValidateDocument(this._controlTag.timeZone);
        if (valXMLResSealed.HasError)
        {
          throw new DSLCommon.ExceptionDSL(valXMLResSealed.GetErrorMessageFromArray(valXMLResSealed.ErrorMessage), "12023");
        }
      }
      catch (System.Exception e)
      {
        Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
          new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(e) + " || " + e.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "DoctoDigital.Issue", null));
        throw e;
      }
    }

    /// <summary>
    /// Regresa la cadena original del comprobante
    /// </summary>
    /// <param name="xml">String del CFD</param>
    /// <returns>String</returns>
    public string GetOriginalString(string xml)
    {
      return ComprobanteXML.generaCadenaOriginal(Path.Combine(_pathXSLT, kFileNameXSLT), xml);
    }


    /// <summary>
    /// Regresa la cadena original del comprobante a timbrar
    /// </summary>
    /// <returns>String</returns>
    public string GetOriginalStringComprobante()
    {
      return this.GetOriginalString(DSLCommon.FiscalDocumentSerializer.SerializeDoctoDigital_1_0(this._document, this._controlTag.timeZone));
    }

    /// <summary>
    /// Regresa la cadena original del timbre fiscal
    /// </summary>
    /// <param name="xml">String del XML del documento timbrado</param>
    /// <returns>string</returns>
    public string GetOriginalStringTimbreFiscal(string xml)
    {
      // This document type has no fiscal stamp. These members return an empty string or null
      // instead of throwing.
      return "";
    }

    /// <summary>
    /// Obtener el timbre fiscal digital del comprobante
    /// </summary>
    public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
    {      
      return null;
    }

    #endregion

    #region DoctoDigitalBase Members

    /// <summary>
    /// Pre Emisión: validación contra el esquema, sin certificado
    /// </summary>
    public void PreIssue()
    {
      try
      {
        DSLCommon.ValidateXMLResponse valXMLRes = base.ValidateDocument(this._controlTag.timeZone);
        if (valXMLRes.HasError)
        {
          throw new DSLCommon.ExceptionDSL(valXMLRes.GetErrorMessageFromArray(valXMLRes.ErrorMessage), "12023");
        }
      }
      catch (System.Exception e)
      {
        Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(
          new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(DSLCommon.DSLErrorHandler.GetDetailErrorMessageExeption(e) + " || " + e.StackTrace, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "DoctoDigital.PreIssue", null));
        throw e;
      }
    }

    /// <summary>
    /// Emite (sella) el documento con ese certificado, guarda el documento sellado y lo deja Emitido
    /// </summary>
    public void Issue(Guid certificateGuid, string password)
    {
      // The certificate is assigned before sealing, so Issue(password) uses it. The body is stored
      // only after Firma and Cert are set. If sealing throws, no body, metadata or status is
      // saved, but _guidCertificate keeps the new value.
      this._guidCertificate = certificateGuid;
      this.Issue(password);
      this.SetDocumentBody();
      // The emission date is the server's local time, with no offset in the text.
      this.SetMetadataAppDoctoDigital(new DSLCommon.AdditionalDoctoDigital() { EmisionDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") });
      this.SaveStatus(DSLCommon.MetadataEstatus.Issued);
    }

    /// <summary>
    /// Deja el documento Timbrado
    /// </summary>
    public void Stamp()
    {
      // Only the status changes here; no stamping service is called.
      this.SaveStatus(DSLCommon.MetadataEstatus.Stamped);
    }

    /// <summary>
    /// XML del documento
    /// </summary>
    public string SerializeXmlObject()
    {
      return DSLCommon.FiscalDocumentSerializer.SerializeDoctoDigital_1_0(this._document, this._controlTag.timeZone);
    }

    /// <summary>
    /// Metadata and status of the document in the store of the company (Lucene or SQL), type DPIVA.
    /// </summary>
    private void SaveStatus(DSLCommon.MetadataEstatus status)
    {
      // Metadata is set first, then the status is written to the company store. Lucene goes
      // through DigitalStorageInterface, and any other store uses SQL under DPIVA.
      this.SetMetadata(status, DSLCommon.MetadataType.DPIVA, true);
      if (DigitalStorage.StorageTypeList.getActualStorageName(this._indexName, STR_COMPANY, false).Equals("Lucene"))
      {
        DoctoDigital.DigitalStorageInterface.SaveUpdateDocumentStatus(this.GuidDocument, this._indexName, status);
      }
      else
      {
        new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatus(this._indexName,
          new StorageBaseEntities.DocumentStatus() { DocumentGuid = this.GuidDocument, Status = (int)status }, "DPIVA");
      }
    }

    #endregion

    #endregion
  }


}
