using DigitalStorage.Documents;
using SaciConfig;
using SaciEntities.Sessions.Etc;
using System;

namespace CFDStamp.Documents
{
  /// <summary>
  /// Descripción breve de CFD.
  /// </summary>
  public class CFD : DocumentCFD, Interface.IFiscalDocument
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
    protected readonly Guid _guidCertificate;
    #endregion

    #endregion
    #region Métodos de la Clase
    /// <summary>
    /// Both constructors dereference controlTag in the base call, so a null controlTag throws
    /// before the body runs. The XSLT folder comes from the Fiscal/AppSettings key PathXSLT.
    /// </summary>
    public CFD(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag)
      : base (indexName, guidDocument, controlTag.timeZone) 
    {
      this._pathXSLT = this._config.GetValue("Fiscal", "AppSettings", "PathXSLT");
      this._controlTag = controlTag;
      this._guidCertificate = guidCertificate;
    }

    public CFD(string indexName, Guid guidCertificate, Guid guidDocument, 
      DSLCommon.CFD.Comprobante document, ControlTagSaci controlTag)
      : base (indexName, guidDocument, document, controlTag.timeZone) 
    {
      this._pathXSLT = this._config.GetValue("Fiscal", "AppSettings", "PathXSLT");
      this._controlTag = controlTag;
      this._guidCertificate = guidCertificate;
    }

    #region IFiscalDocument Members

    /// <summary>
    /// Emite el CFD (No Hace Timbrado con PAC)
    /// </summary>
    /// <param name="password">Contraseña de llave privada (Cifrada Internamente)</param>
    public void Issue(string password)
    {
      // The addenda is detached before validation and sealing, so the original string and seal
      // never cover it. Only its Any content is carried over; an addenda whose Any is null is not
      // put back.
      DSLCommon.CFD.ComprobanteAddenda addenda = new DSLCommon.CFD.ComprobanteAddenda();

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
          throw new DSLCommon.ExceptionDSL(valXMLRes.GetErrorMessageFromArray(valXMLRes.ErrorMessage), "12023", new Exception(valXMLRes.GetErrorMessageFromArray(valXMLRes.ErrorMessage)));
        }

        string xml = valXMLRes.xmlValid;
        // The BOM is stripped and the text trimmed before the XSLT runs. The seal is computed over
        // exactly this string, so any change here changes the seal.
        string comprobanteOriginalString = this.GetOriginalString(xml.Trim().Replace("\uFEFF", ""));

        // The certificate is looked up by the emitter RFC. The password is checked before any
        // sealing happens.
        DSLCommon.ValidateCerResponse valCerRes = new DocumentCertificate(this._indexName, this._guidCertificate, this._document.Emisor.rfc).ValidateDocument(password);
        if (valCerRes.HasError)
        {
          throw new DSLCommon.ExceptionDSL(valCerRes.GetErrorMessageFromArray(valCerRes.ErrorMessage), "12001", new Exception(valCerRes.GetErrorMessageFromArray(valCerRes.ErrorMessage)));
        }

        SealDataResult resSeal = new Utilities.SealDocument(password, valCerRes.PFX).SealData(comprobanteOriginalString);
        this._document.noCertificado = resSeal.CertificateNumber;
        this._document.sello = resSeal.DigitalSeal;
        this._document.certificado = resSeal.Certificate;

        // The document is validated again, now with the seal, certificate number and certificate
        // filled in.
        DSLCommon.ValidateXMLResponse valXMLResSealed = base.ValidateDocument(this._controlTag.timeZone);
        if (valXMLResSealed.HasError)
        {
          throw new DSLCommon.ExceptionDSL(valXMLResSealed.GetErrorMessageFromArray(valXMLResSealed.ErrorMessage), "12023", new Exception(valXMLResSealed.GetErrorMessageFromArray(valXMLResSealed.ErrorMessage)));
        }
      }
      finally
      {
        // This runs even when validation or sealing throws, so the caller always gets its addenda
        // back.
        if (addenda.Any != null) this._document.Addenda = addenda;
      }
    }

    /// <summary>
    /// Regresa la cadena original del comprobante
    /// </summary>
    /// <param name="xml">String del CFD</param>
    /// <returns>String</returns>
    public string GetOriginalString(string xml)
    {
      return ComprobanteXML.GetCadenaOriginal(this._pathXSLT, xml, this._document.version, DSLCommon.MetadataType.CFD_Doc);
    }

    /// <summary>
    /// Regresa la cadena original del comprobante a timbrar
    /// </summary>
    /// <returns>String</returns>
    public string GetOriginalStringComprobante()
    {
      return this.GetOriginalString(DSLCommon.FiscalDocumentSerializer.SerializeComprobante(this._document, this._controlTag.timeZone));
    }

    /// <summary>
    /// Regresa la cadena original del timbre fiscal
    /// </summary>
    /// <param name="xml">String del XML del CFD timbrado</param>
    /// <returns>string</returns>
    public string GetOriginalStringTimbreFiscal(string xml)
    {
      // CFD documents carry no fiscal stamp, so these timbre members always throw.
      throw new System.NotImplementedException("GetOriginalStringTimbreFiscal not implemented");
    }

    /// <summary>
    /// Obtener el timbre fiscal digital del comprobante
    /// </summary>
    /// <returns>Objeto del timbre fiscal obtenido</returns>
    public DSLCommon.CFDI.TimbreFiscalDigital GetTimbreFiscal()
    {
      throw new System.NotImplementedException("GetTimbreFiscal not implemented");
    }
    #endregion


    #endregion

  }
}
