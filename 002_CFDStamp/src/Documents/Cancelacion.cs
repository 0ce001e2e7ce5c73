using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using DigitalStorage;
using DigitalStorage.Documents;
using SaciEntities.Sessions.Etc;
using SaciEntities.Sessions;
using SaciLog;
using SaciConfig;
using DSLCommon;
using SaciReferences.ConfigurationServices;
using CFDStamp.CancelRetenciones;

using CFDStamp.Utilities;
using CFDStamp.CancelacionCFD;
using DSLCommon.ErrorHandling;
using System.Reflection;

namespace CFDStamp.Documents
{
    /// <summary>
    /// Componente encargo de controlar la cancelacion de CFDI
    /// </summary>
    public class Cancelacion : DocumentAcuse
    {
        #region PROPIEDADES

        /// <summary>
        /// XSLT path from Fiscal configuration, read in every constructor.
        /// </summary>
        protected readonly string _pathXSLT;
        /// <summary>
        /// Objeto de informacion referente a la session de trabajo actual
        /// </summary>
        protected readonly ControlTagSaci _controlTag;

        /// <summary>
        /// Propiedad que guarda el Guid del certificado a utilizar.
        /// </summary>
        protected readonly Guid _guidCertificate;

        /// <summary>
        /// Propiedad que guarda la url del sat para cancelacion de cfdi
        /// </summary>
        private string URLCancelacionCFD;

        /// <summary>
        /// Signer used for every cancellation, acceptance and related-documents request.
        /// </summary>
        private GenerateSignatureCancelaCFDI _sign;

        /// <summary>
        /// Proxy settings. When non-null, every SOAP and JSON call goes through this proxy with its
        /// credentials.
        /// </summary>
        protected readonly ConnectionSettings _proxy;


        /// <summary>
        /// Root folder of the Lucene index, where hit rows are file names relative to it.
        /// </summary>
        protected readonly string _indexPath;

        /// <summary>
        /// PAC document type sent to the provider. It also selects the signing branch in
        /// CancelDocument and stays null for session-based constructors.
        /// </summary>
        private string _PACDocumentType { get; set; }

        #endregion PROPIEDADES

        #region VARIABLES
        /// <summary>
        /// Storage-type lookup key, used to tell Lucene apart from the other backend.
        /// </summary>
        private const string STR_COMPANY = "company";
        private const string STR_SESSION = "session";
        /// <summary>
        /// Single-character separator that joins provider error messages, details and codes. The
        /// trailing separator is cut with Remove(Length - 1), which works only because it is one
        /// character long. For example, codes "301" and "302" build "301⌂302⌂", which is trimmed to
        /// "301⌂302".
        /// </summary>
        private readonly string separador = Convert.ToString('\u2302');
        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Session-based constructor. The URL comes from Fiscal configuration by session type, and
        /// _PACDocumentType stays unset.
        /// </summary>
        public Cancelacion(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag, SaciEntities.Sessions.Type sessionType)
            : base(indexName, guidDocument)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");

            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
            _proxy = ProxyConfiguration.GetProxyConfiguration();
            setURLServiceCancel(sessionType);
            _sign = new GenerateSignatureCancelaCFDI();
            _indexPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
        }

        /// <summary>
        /// Same as the session-based constructor, but it starts from an existing acuse.
        /// </summary>
        public Cancelacion(string indexName, Guid guidCertificate, Guid guidDocument, DSLCommon.CFDI.Acuse document, ControlTagSaci controlTag, SaciEntities.Sessions.Type sessionType)
            : base(indexName, guidDocument, document)
        {
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");

            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
            _proxy = ProxyConfiguration.GetProxyConfiguration();
            _sign = new GenerateSignatureCancelaCFDI();
            _indexPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            setURLServiceCancel(sessionType);
        }

        /// <summary>
        /// Used by the JSON-based operations. The provider URL and PAC document type come from the
        /// "document/type" and "service/type" parameters, not from a session type.
        /// </summary>
        public Cancelacion(string indexName, Guid guidCertificate, Guid guidDocument, ControlTagSaci controlTag, DocumentParameters parameters)
            : base(indexName, guidDocument)
        {
            // Enum.Parse is case-sensitive and throws for a name that is not a PACDocumentType
            // member.
            DSLCommon.PACDocumentType documentType = (DSLCommon.PACDocumentType)Enum.Parse(typeof(DSLCommon.PACDocumentType), parameters.GetParameterValue("document", "type"));
            var serviceType = parameters.GetParameterValue("service", "type");
            _pathXSLT = _config.GetValue("Fiscal", "AppSettings", "PathXSLT");
            _controlTag = controlTag;
            _guidCertificate = guidCertificate;
            _proxy = ProxyConfiguration.GetProxyConfiguration();
            _sign = new GenerateSignatureCancelaCFDI();
            _indexPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            setURLServiceCancel(documentType, serviceType);
        }
        #endregion CONSTRUCTORS

        /// <summary>
        /// Maps the document type to a provider URL key and the PAC document type sent in the
        /// request. A type without a case leaves both unset. A non-blank serviceType can override
        /// only the PAC document type; the URL always comes from the document type.
        /// </summary>
        public void setURLServiceCancel(DSLCommon.PACDocumentType type, string serviceType)
        {
            PACServicesURIS pacServices = new PACServicesURIS();

            switch (type)
            {
                case DSLCommon.PACDocumentType.CFDI_3_3_NOMINA:
                    this.URLCancelacionCFD = pacServices.getURL("CancelacionNomina33");
                    this._PACDocumentType = "CFDI_3_3_CANCELACION";
                    break;
                case DSLCommon.PACDocumentType.CFDI_3_3_FACTURA:
                    this.URLCancelacionCFD = pacServices.getURL("CancelacionFactura33");
                    this._PACDocumentType = "CFDI_3_3_CANCELACION";
                    break;
                case DSLCommon.PACDocumentType.CFDI_3_3_PAGOS:
                    this.URLCancelacionCFD = pacServices.getURL("CancelacionPago");
                    this._PACDocumentType = "CFDI_3_3_CANCELACION";
                    break;
                case DSLCommon.PACDocumentType.CFDI_RETENCIONES_1_0:
                    this.URLCancelacionCFD = pacServices.getURL("CancelacionRetencion33");
                    this._PACDocumentType = "CFDI_RETENCIONES_1_0_CANCELACION";
                    break;
                case DSLCommon.PACDocumentType.CFDI_4_0_NOMINA:
                    this.URLCancelacionCFD = pacServices.getURL("CancelacionNomina40");
                    this._PACDocumentType = "CFDI_CANCELACION";
                    break;
                case DSLCommon.PACDocumentType.CFDI_4_0_FACTURA:
                    this.URLCancelacionCFD = pacServices.getURL("CancelacionFactura40");
                    this._PACDocumentType = "CFDI_CANCELACION";
                    break;
                case DSLCommon.PACDocumentType.CFDI_4_0_PAGOS:
                    this.URLCancelacionCFD = pacServices.getURL("CancelacionPago40");
                    this._PACDocumentType = "CFDI_CANCELACION";
                    break;
                case DSLCommon.PACDocumentType.CFDI_RETENCIONES_2_0:
                    this.URLCancelacionCFD = pacServices.getURL("CancelacionRetencion20");
                    this._PACDocumentType = "CFDI_RETENCIONES_CANCELACION";
                    break;
                case DSLCommon.PACDocumentType.CFDI_4_0:
                    this.URLCancelacionCFD = pacServices.getURL("Cancela_3");
                    this._PACDocumentType = "CFDI_CANCELACION";
                    break;
                case DSLCommon.PACDocumentType.CFDI_RETENCIONES_2_0_o_4_0:
                    this.URLCancelacionCFD = pacServices.getURL("Cancela_3");
                    this._PACDocumentType = "CFDI_RETENCIONES_CANCELACION";
                    break;
            }
            // Unknown service types keep the PAC document type chosen by the document type.
            if (!string.IsNullOrWhiteSpace(serviceType))
            {
                switch (serviceType)
                {
                    case "CFDI_3_3_CANCELACION_PROCESAR_RESPUESTA":
                        this._PACDocumentType = "CFDI_3_3_CANCELACION_PROCESAR_RESPUESTA";
                        break;
                    case "CFDI_3_3_CANCELACION_CFDI_RELACIONADO":
                        this._PACDocumentType = "CFDI_3_3_CANCELACION_CFDI_RELACIONADO";
                        break;
                    case "CFDI_3_3_CANCELACION_CONSULTA_CFDI":
                        this._PACDocumentType = "CFDI_3_3_CANCELACION_CONSULTA_CFDI";
                        break;
                    case "CFDI_3_3_CANCELACION_OBTENER_PETICIONES_PENDIENTES":
                        this._PACDocumentType = "CFDI_3_3_CANCELACION_OBTENER_PETICIONES_PENDIENTES";
                        break;
                }
            }
        }
        

        /// <summary>
        /// The URL depends only on the session type. Unlisted session types use the same URL as the
        /// SaciPage group.
        /// </summary>
        private void setURLServiceCancel(SaciEntities.Sessions.Type type)
        {
            switch (type)
            {
                case SaciEntities.Sessions.Type.NominaPage:
                    this.URLCancelacionCFD = _config.GetValue("Fiscal", "AppSettings", "URLCancelacionCFDNominas");
                    break;
                case SaciEntities.Sessions.Type.SaciPage:
                case SaciEntities.Sessions.Type.ExtractorPage:
                case SaciEntities.Sessions.Type.ExtractorPageFacturas:
                    this.URLCancelacionCFD = _config.GetValue("Fiscal", "AppSettings", "URLCancelacionCFDAdminPAQ");
                    break;
                case SaciEntities.Sessions.Type.CancelRetencionesPage:

                    this.URLCancelacionCFD = _config.GetValue("Fiscal", "AppSettings", "URLCancelacionRetenciones");

                    break;
                default:
                    this.URLCancelacionCFD = _config.GetValue("Fiscal", "AppSettings", "URLCancelacionCFDAdminPAQ");
                    break;
            }
        }

        
        #region Cancelación Retenciones

        /// <summary>
        /// Método que consulta folios cancelados del seguimiento para cancelación de retenciones
        /// </summary>
        /// <param name="rfc">Rfc</param>
        /// <param name="Folio">Folio</param>
        public DSLCommon.CFDI.ResultadoConsultaFolio SeguimientoCancelacionRetencion(string rfc, string Folio)
        {
            CancelRetenciones.SeguimientoCancelacion Folios = new CancelRetenciones.SeguimientoCancelacion();

            CancelRetenciones.CancelacionCFD consume = new CancelRetenciones.CancelacionCFD();

            consume.Url = URLCancelacionCFD;
            // 3,000,000 ms, which is 50 minutes, for the SOAP retention service.
            consume.Timeout = 3000000;

            if (_proxy != null)
            {
                consume.Proxy = new WebProxy(_proxy.Server, _proxy.Port);
                consume.Proxy.Credentials = new NetworkCredential(_proxy.User, _proxy.Password);
            }
            //Asignar folio que se consultara
            Folios.Folio = Folio;

            if (consume.getNamespaces() == null)
            {
                CancelRetenciones.ResultadoNamespaces resultadoNamespaces = new CancelRetenciones.ResultadoNamespaces();

                resultadoNamespaces.AcuseNamespace = "http://www.sat.gob.mx/esquemas/retencionpago/1";
                resultadoNamespaces.CancelacionNamespace = "http://www.sat.gob.mx/esquemas/retencionpago/1";
                
            }

            CancelRetenciones.ResultadoConsultaFolio getFolio = consume.ConsultaFolioCancelacion(rfc, Folios);

            // Converts between the service proxy type and the shared type by serializing one and
            // deserializing into the other, so both must share element names.
            DSLCommon.CFDI.ResultadoConsultaFolio result = DSLCommon.Serializer.DeserializeObject<DSLCommon.CFDI.ResultadoConsultaFolio>(DSLCommon.Serializer.SerializeObject<CancelRetenciones.ResultadoConsultaFolio>(getFolio));

            // The local document is updated only when the query returned an acuse. Otherwise the
            // deserialized result is returned unchanged.
            if (result.Acuse != null)
            {
                // SetDocument must come first, because ProcessCancelReferences reads the folios
                // from the document it sets.
                SetDocument(result.Acuse);
                ValidateDocument();
                ProcessCancelReferences();
                SetMetadata(MetadataEstatus.Cancelado, true);
                // The status write depends on the company's storage backend: Lucene keeps a status
                // record, while other backends store the state as SAT document metadata.
                if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    new DocumentStatusDS(this.GuidDocument, _indexName).SaveUpdateDocumentStatus(MetadataEstatus.Cancelado);
                }
                else
                {
                    new DigitalStorage.DigitalStorage().SetMetadataAppWOSession(_indexName, this.GuidDocument.ToString(),
                        MetadataAppType.DocumentoSat, MetadataEstatus.Cancelado.ToString());
                }
            }

            return result;

        }

        /// <summary>
        /// Método que cancela los folios que son enviados en el objeto Cancelacion
        /// </summary>
        /// <param name="password">Contraseña del certificado con el que se procesará la operacion</param>
        /// <param name="cancelacion">Objeto de entrada que define los folios a ser cancelados</param>
        /// <returns>Retorna lo recibido del CFDI</returns>
        public DSLCommon.CFDI.ResultadoCancelacion CancelaRetenciones(string password, DSLCommon.CFDI.Cancelacion cancelacion)
        {
            CancelRetenciones.ResultadoCancelacion resultadoCancelacion = new CancelRetenciones.ResultadoCancelacion();
            
            CancelRetenciones.CancelacionCFD consume = new CancelRetenciones.CancelacionCFD();

            consume.Url = URLCancelacionCFD;
            // 50-minute SOAP timeout, the same as for the folio query.
            consume.Timeout = 3000000;

            if (_proxy != null)
            {
                consume.Proxy = new WebProxy(_proxy.Server, _proxy.Port);
                consume.Proxy.Credentials = new NetworkCredential(_proxy.User, _proxy.Password);
            }

            // The certificate is looked up by stored GUID and issuer RFC, and it must open with
            // the given password before anything is signed.
            DigitalStorage.Documents.DocumentCertificate _certificate = new DigitalStorage.Documents.DocumentCertificate(this._indexName, this._guidCertificate, cancelacion.RfcEmisor);

            _certificate.GetDocument();

            ValidateCerResponse _validateCerResponse = _certificate.ValidateDocument(password);

            if (_validateCerResponse.HasError)
            {
                // Certificate problems always surface as code 12001, with the joined validation
                // messages.
                throw new ExceptionDSL(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage), "12001",
                    new Exception(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage)));
            }

            // Folios are required, and a request without them fails with code 12028.
            if (cancelacion.Folios == null)
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12028").SaciMessage, "12028", new Exception(DSLErrorHandler.DSLErrorConvert("12028").SaciMessage));
            }

            var cancelacionFoliosList = cancelacion.Folios.Select(w => new DSLCommon.PAC.CancelacionFolios
            {
                UUID = w.UUID
            }).ToList();

            // The "s" sortable format drops fractional seconds. Formatting and then parsing back
            // gives a timestamp with whole-second precision for the signature. For example,
            // 10:15:30.789 becomes 2024-01-01T10:15:30.
            var fechaSign = string.Format("{0:s}", DateTime.Now);

            CancelRetenciones.ResultadoNamespaces resultadoNamespaces = null;

            try
            {
                resultadoNamespaces = consume.getNamespaces();
            }
            catch (Exception ex)
            {
                try
                {
                    if (ex is System.Web.Services.Protocols.SoapException)
                    {

                        System.Web.Services.Protocols.SoapException e = ex as System.Web.Services.Protocols.SoapException;

                        if (e.Detail != null)
                        {
                            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(e.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                        }
                    }
                }
                catch (Exception _ex)
                {
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("NoCatched: " + _ex.Message);
                }
                // Provider faults are expected as "code - text". The part before the first hyphen
                // is mapped through DSLErrorConvert, and the part after it becomes the message.
                // For example, "301 - XML mal formado" gives code "301" and message "XML mal
                // formado". Any text after a second hyphen is not carried over.
                if (ex.Message.Contains("-"))
                {
                    string[] splitted = ex.Message.Split('-');
                    string _errorCode = splitted[0].Trim();

                    throw new ExceptionDSL(splitted[1].Trim(), DSLErrorHandler.DSLErrorConvert(_errorCode).Code, ex.InnerException);
                }

                // Faults with no hyphen in the message are all reported under code 1100, keeping
                // the inner exception.
                throw new ExceptionDSL(ex.Message, "1100", ex.InnerException);
            }

            // When the service returns no namespaces, both the acuse and the cancellation
            // namespace fall back to the retention payment schema namespace.
            if (resultadoNamespaces == null)
            {
                resultadoNamespaces = new CancelRetenciones.ResultadoNamespaces();
                resultadoNamespaces.AcuseNamespace = "http://www.sat.gob.mx/esquemas/retencionpago/1";
                resultadoNamespaces.CancelacionNamespace = "http://www.sat.gob.mx/esquemas/retencionpago/1";
            }

 
            // The namespaces are used both to serialize and to strip the signed XML. Surrounding
            // whitespace from the service would make them differ from the namespaces written into
            // the document.
            resultadoNamespaces.AcuseNamespace = resultadoNamespaces.AcuseNamespace.Trim();
            resultadoNamespaces.CancelacionNamespace = resultadoNamespaces.CancelacionNamespace.Trim();

            // Se firma la petición de cancelación de retenciones
            string stringSigned = DSLCommon.Serializer.SerializeObjectAddingNamespace<DSLCommon.CFDI.Cancelacion>(_sign.GenerarSignatureRet(cancelacion.RfcEmisor, DateTime.Parse(fechaSign), cancelacionFoliosList, _validateCerResponse.PFX, password, resultadoNamespaces.CancelacionNamespace, "http://cancelacfd.sat.gob.mx"), resultadoNamespaces.CancelacionNamespace, "");

            // The signing step reports a failure by returning text containing "failed" instead of
            // throwing. Any such text aborts with code 12029 before anything is sent.
            if (stringSigned.Contains("failed"))//Error in cipher suite
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12029").SaciMessage, "12029", new Exception(DSLErrorHandler.DSLErrorConvert("12029").SaciMessage));
            }


            // The serializer writes the cancellation namespace as a default xmlns attribute. It is
            // removed by plain text replacement so the request carries only the namespace added
            // explicitly.
            string xmlNamespaceDel = string.Format("xmlns=\"{0}\"", "http://cancelacfd.sat.gob.mx");

            //Quita el atributo xmlns= de la firma resultante en el servicio
            if (!string.IsNullOrWhiteSpace(stringSigned) && stringSigned.Contains(xmlNamespaceDel))
            {
                stringSigned = stringSigned.Replace(xmlNamespaceDel, "");
            }

            // Obtiene información del ControlTags                        
            CancelRetenciones.ControlTag controlTagStamped = new GetStampedControlTag().getStampedControlTagCancelacionRetencion(_controlTag);

            /*Genera objeto local con las peticiones a solicitar */
            var cancelacionRetencion = DSLCommon.Serializer.DeserializeObjectRemovingNamespace<CancelRetenciones.Cancelacion>(stringSigned, resultadoNamespaces.CancelacionNamespace);

            // The deserialized signed request is given the UUID list directly from the caller's
            // folios before it is sent.
            cancelacionRetencion.Folios = cancelacion.Folios
                                    .Select(w => new CancelRetenciones.CancelacionFolios
                                    {
                                        UUID = w.UUID
                                    }).ToArray<CancelRetenciones.CancelacionFolios>();

            // Solicita la cancelación
            try
            {
                // The service receives both the request object and the signed XML string.
                resultadoCancelacion = consume.CancelaCFDSignature(cancelacionRetencion, stringSigned, controlTagStamped);
            }
            catch (Exception ex)
            {
                try
                {
                    if (ex is System.Web.Services.Protocols.SoapException)
                    {
                        System.Web.Services.Protocols.SoapException e = ex as System.Web.Services.Protocols.SoapException;
                        if (e.Detail != null)
                        {
                            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(e.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                        }
                    }
                }
                catch (Exception _ex)
                {
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("NoCatched: " + _ex.Message);
                }

                // Same "code - text" convention as for the namespace call. Messages without a
                // hyphen fall through to the generic code 1100.
                if (ex.Message.Contains("-"))
                {
                    string[] splitted = ex.Message.Split('-');
                    string _errorCode = splitted[0].Trim();

                    throw new ExceptionDSL(splitted[1].Trim(), DSLErrorHandler.DSLErrorConvert(_errorCode).Code, ex.InnerException);
                }

                throw new ExceptionDSL(ex.Message, "1100", ex.InnerException);
            }


            // Transforma lo resultado de tipo CancelacionCFD al esperado
            DSLCommon.CFDI.ResultadoCancelacion result = DSLCommon.Serializer.DeserializeObject<DSLCommon.CFDI.ResultadoCancelacion>(DSLCommon.Serializer.SerializeObject<CancelRetenciones.ResultadoCancelacion>(resultadoCancelacion));

            // Procesa el resultado
            if (resultadoCancelacion.Acuse != null)
            {
                SetDocument(result.Acuse);
                ValidateDocument();
                ProcessCancelReferences();
                SetMetadata(MetadataEstatus.Cancelado, true);
                if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
                    new DocumentStatusDS(GuidDocument, _indexName).SaveUpdateDocumentStatus(MetadataEstatus.Cancelado);
                else
                    new DigitalStorage.DigitalStorage().SaveUpdateDocumentStatus(_indexName, new StorageBaseEntities.DocumentStatus { DocumentGuid = GuidDocument, Status = (int)MetadataEstatus.Cancelado }, "Acuse");
            }
            else ProcessPrecancelDocs(cancelacionRetencion.Folios);

            return result;
        }
        #endregion

        #region "Peticiones Cancelacion"

        /// <summary>
        /// Método que realiza la cancelación de un CFDI. Invoca servicio CancelaCFD, mediante SOAP, el componente realiza 
        /// la firma del CFDI, para insertar las propiedades xmlns necesarias.
        /// </summary>
        /// <param name="password">Contraseña del archivo pfx del contribuyente</param>
        /// <param name="cancelacion">Objeto que guarda la información necesaria para la cancelación</param>
        public void CancelCFDI(string password, DSLCommon.CFDI.Cancelacion cancelacion)
        {
            DSLCommon.PAC.Cancelacion _parametersCancelacion = new DSLCommon.PAC.Cancelacion();
            /*Genera objeto local con las peticiones a solictar */
            CancelacionCFD.Acuse acuse = new CancelacionCFD.Acuse();

            CancelacionCFD.CancelacionCFD consume = new CancelacionCFD.CancelacionCFD();

            DigitalStorage.Documents.DocumentCertificate _certificate = new DigitalStorage.Documents.DocumentCertificate(this._indexName, this._guidCertificate, cancelacion.RfcEmisor);

            _certificate.GetDocument();

            ValidateCerResponse _validateCerResponse = _certificate.ValidateDocument(password);

            if (_validateCerResponse.HasError)
            {
                throw new ExceptionDSL(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage), "12001",
                    new Exception(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage)));
            }

            if (cancelacion.Folios == null)
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12028").SaciMessage, "12028", new Exception(DSLErrorHandler.DSLErrorConvert("12028").SaciMessage));
            }

            var cancelacionFoliosList = cancelacion.Folios.Select(w => new DSLCommon.PAC.CancelacionFolios
            {
                UUID = w.UUID
            }).ToList();

            // Round-trips the current time through the "s" pattern so the signed date has no
            // fractional seconds.
            var fechaSign = string.Format("{0:s}", DateTime.Now);

            string stringSigned = DSLCommon.Serializer.SerializeObject<DSLCommon.CFDI.Cancelacion>(_sign.GenerarSignature(cancelacion.RfcEmisor, DateTime.Parse(fechaSign), cancelacionFoliosList, _validateCerResponse.PFX, password));

            // A signature string containing "failed" is treated as a signing error (12029), and
            // the provider is not called.
            if (stringSigned.Contains("failed"))//Error in cipher suite
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12029").SaciMessage, "12029", new Exception(DSLErrorHandler.DSLErrorConvert("12029").SaciMessage));
            }

            // Built independently of fechaSign, parsed with the invariant culture. It can differ
            // from the signed date by a second if the clock ticks between the two reads.
            _parametersCancelacion.Fecha = DateTime.Parse(string.Format("{0:s}", DateTime.Now), CultureInfo.InvariantCulture);
            _parametersCancelacion.Folios = cancelacionFoliosList.ToArray();
            _parametersCancelacion.SelloEmisor = stringSigned;

            consume.Url = URLCancelacionCFD;
            // 50-minute timeout on the SOAP CFDI cancellation call.
            consume.Timeout = 3000000;
            
            // Obtiene información del ControlTags                        
            CancelacionCFD.ControlTag controlTagStamped = new GetStampedControlTag().getStampedControlTagCancelacion(_controlTag);
            // Converts the shared cancellation object to the service proxy type by serializing and
            // deserializing, so element names must match.
            CancelacionCFD.Cancelacion _cancelacion = DSLCommon.Serializer.DeserializeObject<CancelacionCFD.Cancelacion>(DSLCommon.Serializer.SerializeObject<DSLCommon.PAC.Cancelacion>(_parametersCancelacion));

            if (_proxy != null)
            {
                consume.Proxy = new WebProxy(_proxy.Server, _proxy.Port);
                consume.Proxy.Credentials = new NetworkCredential(_proxy.User, _proxy.Password);
            }

            // Solicita la cancelación
            try
            {
                acuse = consume.CancelaCFDSignature(_cancelacion, stringSigned, controlTagStamped);
            }
            catch (Exception ex)
            {
                try
                {
                    if (ex is System.Web.Services.Protocols.SoapException)
                    {
                        System.Web.Services.Protocols.SoapException e = ex as System.Web.Services.Protocols.SoapException;
                        if (e.Detail != null)
                        {
                            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(e.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                        }
                    }
                }
                catch (Exception _ex)
                {
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("NoCatched: " + _ex.Message);
                }
                // Hyphenated fault messages are split into a mapped code and a text. All others
                // are reported under code 1100.
                if (ex.Message.Contains("-"))
                {
                    string[] splitted = ex.Message.Split('-');
                    string _errorCode = splitted[0].Trim();

                    throw new ExceptionDSL(splitted[1].Trim(), DSLErrorHandler.DSLErrorConvert(_errorCode).Code, ex.InnerException);
                }

                throw new ExceptionDSL(ex.Message, "1100", ex.InnerException);
            }

            // A non-empty CodEstatus in the acuse is treated as a rejected cancellation with code
            // 12030, and the acuse is not stored.
            if (!string.IsNullOrEmpty(acuse.CodEstatus))
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12030").SaciMessage, "12030", new Exception(DSLErrorHandler.DSLErrorConvert("12030").SaciMessage));
            }

            // Transforma lo resultado de tipo CancelacionCFD al esperado
            DSLCommon.CFDI.Acuse result = DSLCommon.Serializer.DeserializeObject<DSLCommon.CFDI.Acuse>(DSLCommon.Serializer.SerializeObject<CancelacionCFD.Acuse>(acuse));
            // Procesa el resultado
            SetDocument(result);            
        }


        /// <summary>
        /// Método que cancela un CFDI
        /// </summary>
        public string CancelDocument(DSLCommon.DocumentParameters cancelDocumentParams)
        {
            ConfigurationClient confCliente = new ConfigurationClient();
            var rfc = cancelDocumentParams.GetParameterValue("document", "rfc");
            var password = cancelDocumentParams.GetParameterValue("certificate", "password");
            var folios = cancelDocumentParams.GetParameterItems("folio");
            var resultado = string.Empty;
            var urlAcusePac = string.Empty;

            ValidateCerResponse _validateCerResponse;

            // Certificate loading depends on the storage backend. Non-Lucene storage first fetches
            // the full certificate record.
            if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
            {
                DigitalStorage.Documents.DocumentCertificate _certificate = new DocumentCertificate(_indexName, this._guidCertificate, rfc);
                _certificate.GetDocument();
                _validateCerResponse = _certificate.ValidateDocument(password);
            }
            else
            {
                DigitalStorage.DigitalStorage _digitalStorage = new DigitalStorage.DigitalStorage();
                Certificado _cer = _digitalStorage.getCertificateCompleteWOSession(_indexName, this._guidCertificate.ToString(), rfc);

                StorageBaseEntities.DocumentCertificate _certificate = new StorageBaseEntities.DocumentCertificate(_indexName, this._guidCertificate, rfc, _cer);
                _certificate.GetDocument();
                _validateCerResponse = _certificate.ValidateDocument(password);
            }


            if (_validateCerResponse.HasError)
            {
                throw new ExceptionDSL(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage), "12001",
                    new Exception(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage)));
            }

            if (folios == null)
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12028").SaciMessage, "12028", new Exception(DSLErrorHandler.DSLErrorConvert("12028").SaciMessage));
            }

            // Each "folio" parameter value is taken as the UUID. This list is what the 3.3 CFDI
            // and 1.0 retention signatures receive. The 4.0 branches parse the same values as XML
            // instead.
            var cancelacionFoliosList = folios.Select(w => new DSLCommon.PAC.CancelacionFolios
            {
                UUID = w.Value
            }).ToList();

            // The same whole-second date is used for every signing branch below, so all folios in
            // one request share it.
            var fechaSign = string.Format("{0:s}", DateTime.Now);
            var stringSigned = string.Empty;

            var cancelaABaseSistema = "Cfdi";//Segun el tipo de comprobante se hace el proceso en el manejo de cancelacion

            // Both retention document types take the else branch. Every other value, including
            // null when no type matched, is signed as a CFDI. cancelaABaseSistema records which
            // index field later searches use.
            if (_PACDocumentType != "CFDI_RETENCIONES_1_0_CANCELACION" && _PACDocumentType != "CFDI_RETENCIONES_CANCELACION")
            {
                // CFDI 4.0 cancellations need FolioSustitucion and Motivo per folio, so each folio
                // value is parsed as serialized PAC40.Folio XML. The 3.3 path below uses the raw
                // value as the UUID.
                if (_PACDocumentType == "CFDI_CANCELACION")
                {
                    //lista para convertir de PAC.Cancelacion a PAC40.Cancelacion
                    var typePAC = typeof(DSLCommon.PAC40.Folio);

                    List<DSLCommon.CFDI40.CancelacionFolio> cancelacionFolios = new List<DSLCommon.CFDI40.CancelacionFolio>();

                    foreach (DSLCommon.Parameter folio in folios)
                    {
                        //conversion a objeto tipo CFDI40 por medio de Folio tipo 40 combinado con el folio tipo 33
                        DSLCommon.PAC40.Folio deserializeFolio = (DSLCommon.PAC40.Folio) DSLCommon.Serializer.DeserializeObject(folio.Value, typePAC);
                        cancelacionFolios.Add(new DSLCommon.CFDI40.CancelacionFolio() { UUID = deserializeFolio.UUID, FolioSustitucion = deserializeFolio.FolioSustitucion, Motivo = deserializeFolio.Motivo });
                    }
                    var cancelacionSigned = _sign.GenerarSignatureCancelCFDI40(rfc, DateTime.Parse(fechaSign), cancelacionFolios, _validateCerResponse.PFX, password);
                    stringSigned = DSLCommon.Serializer.SerializeObject<DSLCommon.CFDI40.Cancelacion>(cancelacionSigned);
                }
                else
                {
                    stringSigned = DSLCommon.Serializer.SerializeObject<DSLCommon.CFDI.Cancelacion>(_sign.GenerarSignature(rfc, DateTime.Parse(fechaSign), cancelacionFoliosList, _validateCerResponse.PFX, password));
                }

            }
            else
            {
                //Se limpia algun xmlns en el xml
                cancelaABaseSistema = "Retenciones";

                // The retention namespace comes from configuration here, whereas
                // CancelaRetenciones asks the service for it.
                string resultNamespace = confCliente.GetValue("Fiscal", "AppSettings", "RetencionNameSpaceCancel");

                // Se firma la petición de cancelación de retenciones
                if (_PACDocumentType == "CFDI_RETENCIONES_CANCELACION")
                {
                    var typePAC = typeof(DSLCommon.PAC40.Folio);
                    //lista para convertir de PAC.Cancelacion a PAC40.Cancelacion
                    List<DSLCommon.CFDI40.CancelacionFolio> cancelacionFolios = new List<DSLCommon.CFDI40.CancelacionFolio>();

                    foreach (DSLCommon.Parameter folio in folios)
                    {
                        // Retention 2.0 folios carry the same XML shape as CFDI 4.0 folios,
                        // holding UUID, substitute folio and reason.
                        DSLCommon.PAC40.Folio deserializeFolio = (DSLCommon.PAC40.Folio) DSLCommon.Serializer.DeserializeObject(folio.Value, typePAC);
                        cancelacionFolios.Add(new DSLCommon.CFDI40.CancelacionFolio() { UUID = deserializeFolio.UUID, FolioSustitucion = deserializeFolio.FolioSustitucion, Motivo = deserializeFolio.Motivo });
                    }
                    stringSigned = DSLCommon.Serializer.SerializeObjectAddingNamespace<DSLCommon.CFDI40.Cancelacion>(_sign.GenerarSignatureRet20(rfc, DateTime.Parse(fechaSign), cancelacionFolios, _validateCerResponse.PFX, password, resultNamespace, "http://cancelacfd.sat.gob.mx"), resultNamespace, "");
                }
                else
                {
                    stringSigned = DSLCommon.Serializer.SerializeObjectAddingNamespace<DSLCommon.CFDI.Cancelacion>(_sign.GenerarSignatureRet(rfc, DateTime.Parse(fechaSign), cancelacionFoliosList, _validateCerResponse.PFX, password, resultNamespace, "http://cancelacfd.sat.gob.mx"), resultNamespace, "");
                }

                // The default cancellation namespace declaration is removed by text replacement.
                // Only an exact match of the attribute text is stripped.
                string noDefaultXmlns = string.Format("xmlns=\"{0}\"", "http://cancelacfd.sat.gob.mx");

                //Quita el atributo xmlns= de la firma resultante en el servicio
                if (!string.IsNullOrWhiteSpace(stringSigned) && stringSigned.Contains(noDefaultXmlns))
                {
                    stringSigned = stringSigned.Replace(noDefaultXmlns, "");
                }
                //Se eliminan los namespaces xsi y xsd que vienen en el xml generado en el concatenado al serializar la origen
                string noxsiXmlns = "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";
                if (stringSigned.Contains(noxsiXmlns))
                {
                    stringSigned = stringSigned.Replace(noxsiXmlns, "");
                }

                string noxsdXmlns = "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"";
                if (stringSigned.Contains(noxsdXmlns))
                {
                    stringSigned = stringSigned.Replace(noxsdXmlns, "");
                }

            }

            // Checked after all branches, so every signing path, CFDI or retention, is guarded by
            // the same 12029 rule.
            if (stringSigned.Contains("failed"))//Error in cipher suite
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12029").SaciMessage, "12029", new Exception(DSLErrorHandler.DSLErrorConvert("12029").SaciMessage));
            }

            PACParams10 cfdiParameters = new PACParams10();
            // The request version is copied through, and it later decides whether document status
            // is updated.
            cfdiParameters.Version = cancelDocumentParams.Version;
            cfdiParameters.Body = new Body();
            cfdiParameters.Body.XmlString = stringSigned;
            cfdiParameters.Token = cancelDocumentParams.GetParameterValue("licensing", "token");
            cfdiParameters.PACDocumentType = _PACDocumentType;

            List<Parameter> parameters = cancelDocumentParams.GetParameterItems("AdditionalInformation");
            // Sized to the parameter count so that every slot is filled in order.
            cfdiParameters.AdditionalInformation = new AdditionalInformation[parameters.Count];
            int index = 0;
            foreach (Parameter param in parameters)
            {
                cfdiParameters.AdditionalInformation[index] = new AdditionalInformation();
                cfdiParameters.AdditionalInformation[index].Key = param.Key;
                cfdiParameters.AdditionalInformation[index].Value = param.Value;
                index++;
            }

            restInterface consumeService = null;
            //Utilizar connection proxy
            if (_proxy != null)
            {
                consumeService = new restInterface(URLCancelacionCFD, _proxy);
            }
            else
            {
                consumeService = new restInterface(URLCancelacionCFD);
            }

            try
            {
                consumeService.request.Method = "POST";
                // 120,000 ms, which is 2 minutes, for the JSON provider call, much shorter than
                // the SOAP calls.
                consumeService.request.Timeout = 120000;
                consumeService.request.ContentType = "application/json";
                // The request must be configured before ConsumeServiceJson sends it, and the
                // response is read only after that call.
                consumeService.ConsumeServiceJson(cfdiParameters);

                PACResponce10 pacResponse = consumeService.DeserializeJson<PACResponce10>();

                switch (pacResponse.ResultType)
                {
                    case "SUCCESS":
                        // The acuse is the value of the response entry whose type is
                        // ACUSE_CANCELACION.
                        resultado = pacResponse.ResponseList.Find(x => x.ResponseType == "ACUSE_CANCELACION").ResponseValue;
                        break;
                    case "FAIL":
                        var msg = "PAC_MESSAGE ";
                        var code = string.Empty;
                        foreach (ErrorMessage errorMessage in pacResponse.ErrorMessages)
                        {
                            msg += errorMessage.Message + (string.IsNullOrWhiteSpace(errorMessage.Detail) ? "" : separador + errorMessage.Detail);
                            code += errorMessage.Code + separador;
                        }
                        // Codes are joined with the separator, and the trailing one is removed, so
                        // the exception code lists every provider code.
                        throw new ExceptionDSL(msg, code.Remove(code.Length - 1));
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (ex is System.Web.Services.Protocols.SoapException)
                    {
                        System.Web.Services.Protocols.SoapException e = ex as System.Web.Services.Protocols.SoapException;
                        if (e.Detail != null)
                        {
                            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(e.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                        }
                    }
                    // The same exception propagates whether or not logging the SOAP detail
                    // succeeds.
                    throw ex;
                }
                catch
                {
                    throw ex;
                }
            }
            // An empty result, for example when the result type is neither SUCCESS nor FAIL,
            // leaves storage untouched and is returned as is.
            if (!string.IsNullOrEmpty(resultado))
            {
                if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
                {
                    DigitalStorage.Documents.DocumentComprobante acuseDocument = new DigitalStorage.Documents.DocumentComprobante(this._indexName, base.GuidDocument, resultado);
                    acuseDocument.SetDocument(resultado);
                    XmlDocument _xml = new XmlDocument();
                    _xml.XmlResolver = null;
                    _xml.LoadXml(resultado);
                    // The acuse may list several Folios elements, and each becomes one AcuseFolios
                    // entry.
                    XmlNodeList _foliosNodes = _xml.DocumentElement.GetElementsByTagName("Folios");
                    DSLCommon.CFDI.AcuseFolios[] _folios = new DSLCommon.CFDI.AcuseFolios[_foliosNodes.Count];
                    int folioIndex = 0;
                    foreach (XmlNode folioNode in _foliosNodes)
                    {
                        XmlNodeList _folioNodes = folioNode.ChildNodes;
                        _folios[folioIndex] = new DSLCommon.CFDI.AcuseFolios();
                        // Relies on child order: the first child of Folios is read as the UUID and
                        // the second as EstatusUUID. A reordered acuse would swap them, and fewer
                        // than two children throws.
                        _folios[folioIndex].UUID = _folioNodes[0].InnerText;
                        _folios[folioIndex].EstatusUUID = _folioNodes[1].InnerText;
                        folioIndex++;
                    }

                    // For version "2.0" only a reference to the acuse is recorded on each folio.
                    // The cancelled status of the related documents is not set from the per-folio
                    // codes.
                    if (cancelDocumentParams.Version.Equals("2.0"))
                        ProcessCancelReferencesSinEstado(_folios, cancelaABaseSistema);
                    else
                        ProcessCancelReferences(_folios, cancelaABaseSistema);

                    acuseDocument.SetMetadata(MetadataEstatus.Cancelado, true);
                    // Saves the Cancelado status for this acuse document after the related folios
                    // have been processed.
                    new DigitalStorage.DocumentStatusDS(this.GuidDocument, _indexName).SaveUpdateDocumentStatus(MetadataEstatus.Cancelado);


                }
                else
                {
                    StorageBaseEntities.DocumentComprobante acuseDocument = new StorageBaseEntities.DocumentComprobante(this._indexName, base.GuidDocument, resultado);
                    acuseDocument.SetDocument(resultado);
                    XmlDocument _xml = new XmlDocument();
                    _xml.XmlResolver = null;
                    _xml.LoadXml(resultado);
                    XmlNodeList _foliosNodes = _xml.DocumentElement.GetElementsByTagName("Folios");
                    DSLCommon.CFDI.AcuseFolios[] _folios = new DSLCommon.CFDI.AcuseFolios[_foliosNodes.Count];
                    int folioIndex = 0;
                    foreach (XmlNode folioNode in _foliosNodes)
                    {
                        XmlNodeList _folioNodes = folioNode.ChildNodes;
                        _folios[folioIndex] = new DSLCommon.CFDI.AcuseFolios();
                        // Same positional read as in the Lucene branch: the first child is the
                        // UUID and the second is the status.
                        _folios[folioIndex].UUID = _folioNodes[0].InnerText;
                        _folios[folioIndex].EstatusUUID = _folioNodes[1].InnerText;
                        folioIndex++;
                    }


                    // Here the metadata is set before the related folios are processed, the
                    // reverse of the Lucene branch.
                    acuseDocument.SetMetadata(MetadataEstatus.Cancelado, true);
                    // Version "2.0" skips the per-folio status change and adds references only.
                    if (cancelDocumentParams.Version.Equals("2.0"))
                        ProcessCancelReferencesSinEstado(_folios, cancelaABaseSistema);
                    else
                        ProcessCancelReferences(_folios, cancelaABaseSistema);

                    DigitalStorage.DigitalStorage _digitalStorage = new DigitalStorage.DigitalStorage();
                    StorageBaseEntities.DocumentStatus _status = new StorageBaseEntities.DocumentStatus();
                    _status.DocumentGuid = base.GuidDocument;
                    _status.Status = (int)MetadataEstatus.Cancelado;
                    // The status is saved under type "Acuse" for the acuse itself, separate
                    // from the related documents' types.
                    _digitalStorage.SaveUpdateDocumentStatus(_indexName, _status, "Acuse");

                }
            }

            return resultado;
        }

        /// <summary>
        /// Metodo para revisar el estado del CFDI cancelado
        /// </summary>
        public string EstadoComprobante(DSLCommon.DocumentParameters cancelDocumentParams)
        {
            var resultado = string.Empty;

            PACParams10 cfdiParameters = new PACParams10();
            cfdiParameters.Version = cancelDocumentParams.Version;
            cfdiParameters.Body = new Body();
            cfdiParameters.Body.XmlString = cancelDocumentParams.GetParameterValue("document", "xml");
            cfdiParameters.Token = cancelDocumentParams.GetParameterValue("licensing", "token");
            cfdiParameters.PACDocumentType = _PACDocumentType;

            List<Parameter> parameters = cancelDocumentParams.GetParameterItems("AdditionalInformation");
            cfdiParameters.AdditionalInformation = new AdditionalInformation[parameters.Count];
            int index = 0;
            foreach (Parameter param in parameters)
            {
                cfdiParameters.AdditionalInformation[index] = new AdditionalInformation();
                cfdiParameters.AdditionalInformation[index].Key = param.Key;
                cfdiParameters.AdditionalInformation[index].Value = param.Value;
                index++;
            }

            restInterface consumeService = null;

            if (_proxy != null)
            {
                consumeService = new restInterface(URLCancelacionCFD, _proxy);
            }
            else
            {
                consumeService = new restInterface(URLCancelacionCFD);
            }

            try
            {
                consumeService.request.Method = "POST";
                consumeService.request.Timeout = 120000;
                consumeService.request.ContentType = "application/json";
                consumeService.ConsumeServiceJson(cfdiParameters);

                PACResponce10 pacResponse = consumeService.DeserializeJson<PACResponce10>();

                switch (pacResponse.ResultType)
                {
                    case "SUCCESS":
                        // The status XML is the value of the CANCELACION_CONSULTA_CFDI_RESULT
                        // entry.
                        resultado = pacResponse.ResponseList.Find(x => x.ResponseType == "CANCELACION_CONSULTA_CFDI_RESULT").ResponseValue;
                        break;
                    case "FAIL":
                        var msg = "PAC_MESSAGE ";
                        var code = string.Empty;
                        foreach (ErrorMessage errorMessage in pacResponse.ErrorMessages)
                        {
                            msg += errorMessage.Message + (string.IsNullOrWhiteSpace(errorMessage.Detail) ? "" : separador + errorMessage.Detail);
                            code += errorMessage.Code + separador;
                        }
                        throw new ExceptionDSL(msg, code.Remove(code.Length - 1));
                }

            }
            catch (Exception ex)
            {
                try
                {
                    if (ex is System.Web.Services.Protocols.SoapException)
                    {
                        System.Web.Services.Protocols.SoapException e = ex as System.Web.Services.Protocols.SoapException;
                        if (e.Detail != null)
                        {
                            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(e.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                        }
                    }
                    throw ex;
                }
                catch
                {
                    throw ex;
                }
            }

            // The UUID is taken from the first "id" element of the request XML. It is empty when
            // the XML cannot be parsed or has no id.
            var uuid = getUUIDFromStatusRequest(cancelDocumentParams.GetParameterValue("document", "xml"));
            //procesa respuesta del status del documento y ver en cual estado se encuentra
            processStatusDocto(resultado, uuid, "Cfdi");

            return resultado;
        }
        /// <summary>
        /// Never throws. Parse errors are logged and an empty string is returned.
        /// </summary>
        private string getUUIDFromStatusRequest(string xmlStatusRequest)
        {
            string _result = string.Empty;
            XmlDocument _xml = new XmlDocument();
            _xml.XmlResolver = null;
            try
            {
                _xml.LoadXml(xmlStatusRequest);

                XmlNode _node = _xml.SelectSingleNode("//id");


                if (_node != null)
                {
                    _result = _node.InnerText;
                }

            }
            catch (Exception ex)
            {
                LoggerMessage<Cancelacion>.loggerError(MethodBase.GetCurrentMethod().Name, ex.Message, this);

            }

            return _result;
        }

        /// <summary>
        /// docType "Cfdi" makes the non-Lucene search use the uuid field. Any other value uses
        /// UUIDRetenciones.
        /// </summary>
        private void processStatusDocto(string resultStatus, string DocUUID, string docType)//docType vacio para retenciones
        {
            XmlDocument _xml = new XmlDocument();
            _xml.XmlResolver = null;
            try
            {
                _xml.LoadXml(resultStatus);

                XmlNamespaceManager _namespaceManager = new XmlNamespaceManager(_xml.NameTable);
                // The status response uses the data-contract namespace of the status query
                // service. Elements are found under prefix "a".
                _namespaceManager.AddNamespace("a", "http://schemas.datacontract.org/2004/07/Sat.Cfdi.Negocio.ConsultaCfdi.Servicio");
                _namespaceManager.AddNamespace("i", "http://www.w3.org/2001/XMLSchema-instance");

                XmlNode _node = _xml.SelectSingleNode("//a:CodigoEstatus", _namespaceManager);


                if (_node != null)
                {
                    // A status code is accepted only if its upper-cased text contains "S -
                    // COMPROBANTE". Any other text is split on ':' and thrown with the first part
                    // as the code and the second as the message.
                    if (!_node.InnerText.ToUpper().Contains("S - COMPROBANTE"))
                    {
                        var msg = _node.InnerText.Split(':');
                        throw new ExceptionDSL(msg[1].Trim(), msg[0].Trim());
                    }
                }
                _node = _xml.SelectSingleNode("//a:Estado", _namespaceManager);
                if (_node != null)
                {
                    // Only the exact, case-sensitive state "Cancelado" cancels the local document.
                    // Other states leave storage unchanged.
                    if (_node.InnerText.Equals("Cancelado"))
                        cancelCFDIByUUID(DocUUID, docType);
                }

            }
            catch (Exception ex)
            {
                LoggerMessage<Cancelacion>.loggerError(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                throw ex;

            }
        }



        /// <summary>
        /// Método que solicita al PAC las peticiones pendientes por resolver
        /// </summary>
        public string PeticionesCancelacion(DSLCommon.DocumentParameters cancelDocumentParams)
        {
            var resultado = string.Empty;

            PACParams10 cfdiParameters = new PACParams10();
            cfdiParameters.Version = cancelDocumentParams.Version;
            cfdiParameters.Body = new Body();
            cfdiParameters.Body.XmlString = cancelDocumentParams.GetParameterValue("document", "xml");
            cfdiParameters.Token = cancelDocumentParams.GetParameterValue("licensing", "token");
            cfdiParameters.PACDocumentType = _PACDocumentType;

            List<Parameter> parameters = cancelDocumentParams.GetParameterItems("AdditionalInformation");
            cfdiParameters.AdditionalInformation = new AdditionalInformation[parameters.Count];
            int index = 0;
            foreach (Parameter param in parameters)
            {
                cfdiParameters.AdditionalInformation[index] = new AdditionalInformation();
                cfdiParameters.AdditionalInformation[index].Key = param.Key;
                cfdiParameters.AdditionalInformation[index].Value = param.Value;
                index++;
            }

            restInterface consumeService = null;

            if (_proxy != null)
            {
                consumeService = new restInterface(URLCancelacionCFD, _proxy);
            }
            else
            {
                consumeService = new restInterface(URLCancelacionCFD);
            }

            try
            {
                consumeService.request.Method = "POST";
                consumeService.request.Timeout = 120000;
                consumeService.request.ContentType = "application/json";
                consumeService.ConsumeServiceJson(cfdiParameters);

                PACResponce10 pacResponse = consumeService.DeserializeJson<PACResponce10>();

                switch (pacResponse.ResultType)
                {
                    case "SUCCESS":
                        // The result is the value of the OBTENER_PETICIONES_PENDIENTES_RESULT
                        // entry.
                        resultado = pacResponse.ResponseList.Find(x => x.ResponseType == "OBTENER_PETICIONES_PENDIENTES_RESULT").ResponseValue;
                        break;
                    case "FAIL":
                        var msg = "PAC_MESSAGE ";
                        var code = string.Empty;
                        foreach (ErrorMessage errorMessage in pacResponse.ErrorMessages)
                        {
                            msg += errorMessage.Message + (string.IsNullOrWhiteSpace(errorMessage.Detail) ? "" : separador + errorMessage.Detail);
                            code += errorMessage.Code + separador;
                        }
                        throw new ExceptionDSL(msg, code.Remove(code.Length - 1));
                }

            }
            catch (Exception ex)
            {
                try
                {
                    if (ex is System.Web.Services.Protocols.SoapException)
                    {
                        System.Web.Services.Protocols.SoapException e = ex as System.Web.Services.Protocols.SoapException;
                        if (e.Detail != null)
                        {
                            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(e.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                        }
                    }
                    throw ex;
                }
                catch
                {
                    throw ex;
                }
            }
            return resultado;
        }

        /// <summary>
        /// Signs an acceptance or rejection of pending cancellation requests. On a non-blank
        /// result, it stores the acuse and adds references on the listed folios.
        /// </summary>
        public string AceptacionRechazo(DSLCommon.DocumentParameters cancelDocumentParams)
        {

            var resultado = string.Empty;

            var password = cancelDocumentParams.GetParameterValue("certificate", "password");
            var rfc = cancelDocumentParams.GetParameterValue("certificate", "rfc");

            ValidateCerResponse _validateCerResponse;

            if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
            {
                DigitalStorage.Documents.DocumentCertificate _certificate = new DocumentCertificate(_indexName, this._guidCertificate, rfc);
                _certificate.GetDocument();
                _validateCerResponse = _certificate.ValidateDocument(password);
            }
            else
            {
                DigitalStorage.DigitalStorage _digitalStorage = new DigitalStorage.DigitalStorage();
                Certificado _cer = _digitalStorage.getCertificateCompleteWOSession(_indexName, this._guidCertificate.ToString(), rfc);

                StorageBaseEntities.DocumentCertificate _certificate = new StorageBaseEntities.DocumentCertificate(_indexName, this._guidCertificate, rfc, _cer);
                _certificate.GetDocument();
                _validateCerResponse = _certificate.ValidateDocument(password);
            }


            if (_validateCerResponse.HasError)
            {
                throw new ExceptionDSL(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage), "12001",
                    new Exception(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage)));
            }

            var dataSign = new Dictionary<string, string>();

            dataSign.Add("rfc", rfc);
            // The signer receives the RFC, the password and the XML to seal as dictionary entries
            // under these exact keys.
            dataSign.Add("certPass", password);
            dataSign.Add("xmlToSeal", cancelDocumentParams.GetParameterValue("document", "xml"));

            var xmlManager = new XDocManager();
            var removeXsdNs = new String[2] { "xsd", "xsi" };

            PACParams10 cfdiParameters = new PACParams10();
            cfdiParameters.Version = cancelDocumentParams.Version;
            cfdiParameters.Body = new Body();
            // The signer's output gets its xsd and xsi namespace declarations removed on the
            // SolicitudAceptacionRechazo element before it is sent.
            cfdiParameters.Body.XmlString = xmlManager.RemoveNamespacesByName(_sign.getXMLCancelServicesSigned(dataSign, _validateCerResponse.PFX), "SolicitudAceptacionRechazo", removeXsdNs);
            cfdiParameters.Token = cancelDocumentParams.GetParameterValue("licensing", "token");
            cfdiParameters.PACDocumentType = _PACDocumentType;

            List<Parameter> parameters = cancelDocumentParams.GetParameterItems("AdditionalInformation");
            cfdiParameters.AdditionalInformation = new AdditionalInformation[parameters.Count];
            int index = 0;
            foreach (Parameter param in parameters)
            {
                cfdiParameters.AdditionalInformation[index] = new AdditionalInformation();
                cfdiParameters.AdditionalInformation[index].Key = param.Key;
                cfdiParameters.AdditionalInformation[index].Value = param.Value;
                index++;
            }

            restInterface consumeService = null;

            if (_proxy != null)
            {
                consumeService = new restInterface(URLCancelacionCFD, _proxy);
            }
            else
            {
                consumeService = new restInterface(URLCancelacionCFD);
            }

            try
            {
                consumeService.request.Method = "POST";
                consumeService.request.Timeout = 120000;
                consumeService.request.ContentType = "application/json";
                consumeService.ConsumeServiceJson(cfdiParameters);

                PACResponce10 pacResponse = consumeService.DeserializeJson<PACResponce10>();

                switch (pacResponse.ResultType)
                {
                    case "SUCCESS":
                        // The acuse is the value of the PROCESAR_RESPUESTA_RESULT entry.
                        resultado = pacResponse.ResponseList.Find(x => x.ResponseType == "PROCESAR_RESPUESTA_RESULT").ResponseValue;
                        break;
                    case "FAIL":
                        var msg = "PAC_MESSAGE ";
                        var code = string.Empty;
                        foreach (ErrorMessage errorMessage in pacResponse.ErrorMessages)
                        {
                            msg += errorMessage.Message + (string.IsNullOrWhiteSpace(errorMessage.Detail) ? "" : separador + errorMessage.Detail);
                            code += errorMessage.Code + separador;
                        }
                        throw new ExceptionDSL(msg, code.Remove(code.Length - 1));
                }

            }
            catch (Exception ex)
            {
                try
                {
                    if (ex is System.Web.Services.Protocols.SoapException)
                    {
                        System.Web.Services.Protocols.SoapException e = ex as System.Web.Services.Protocols.SoapException;
                        if (e.Detail != null)
                        {
                            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(e.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                        }
                    }
                    throw ex;
                }
                catch
                {
                    throw ex;
                }
            }

            if (!string.IsNullOrWhiteSpace(resultado))
            {
                var type = (DSLCommon.PACDocumentType)Enum.Parse(typeof(DSLCommon.PACDocumentType), cancelDocumentParams.GetParameterValue("document", "type"));
                // Every CFDI type searches related documents by uuid. The retention types search
                // by UUIDRetenciones.
                if (type != DSLCommon.PACDocumentType.CFDI_RETENCIONES_1_0 && type != DSLCommon.PACDocumentType.CFDI_RETENCIONES_2_0 && type != DSLCommon.PACDocumentType.CFDI_RETENCIONES_2_0_o_4_0)
                    procesarAceptarRechazarFolio(resultado, StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false), "CFDI");
                else
                    procesarAceptarRechazarFolio(resultado, StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false), "");
            }
            return resultado;
        }

        /// <summary>
        /// Método que solicita al PAC los documentos relacionados
        /// </summary>
        public string Relacionados(DSLCommon.DocumentParameters cancelDocumentParams)
        {

            var resultado = string.Empty;

            var password = cancelDocumentParams.GetParameterValue("certificate", "password");
            var rfc = cancelDocumentParams.GetParameterValue("certificate", "rfc");
            ValidateCerResponse _validateCerResponse;

            if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
            {
                DigitalStorage.Documents.DocumentCertificate _certificate = new DocumentCertificate(_indexName, this._guidCertificate, rfc);
                _certificate.GetDocument();
                _validateCerResponse = _certificate.ValidateDocument(password);
            }
            else
            {
                DigitalStorage.DigitalStorage _digitalStorage = new DigitalStorage.DigitalStorage();
                Certificado _cer = _digitalStorage.getCertificateCompleteWOSession(_indexName, this._guidCertificate.ToString(), rfc);

                StorageBaseEntities.DocumentCertificate _certificate = new StorageBaseEntities.DocumentCertificate(_indexName, this._guidCertificate, rfc, _cer);
                _certificate.GetDocument();
                _validateCerResponse = _certificate.ValidateDocument(password);

            }

            if (_validateCerResponse.HasError)
            {
                throw new ExceptionDSL(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage), "12001",
                    new Exception(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage)));
            }

            var dataSign = new Dictionary<string, string>();

            dataSign.Add("rfc", rfc);
            dataSign.Add("certPass", password);
            dataSign.Add("xmlToSeal", cancelDocumentParams.GetParameterValue("document", "xml"));

            var xmlManager = new XDocManager();
            var removeXsdNs = new String[2] { "xsd", "xsi" };

            PACParams10 cfdiParameters = new PACParams10();//2.0
            cfdiParameters.Version = cancelDocumentParams.Version;
            cfdiParameters.Body = new Body();
            // Same signing and clean-up as in AceptacionRechazo, applied to the
            // PeticionConsultaRelacionados element.
            cfdiParameters.Body.XmlString = xmlManager.RemoveNamespacesByName(_sign.getXMLCancelServicesSigned(dataSign, _validateCerResponse.PFX), "PeticionConsultaRelacionados", removeXsdNs);
            cfdiParameters.Token = cancelDocumentParams.GetParameterValue("licensing", "token");
            cfdiParameters.PACDocumentType = _PACDocumentType;//2.0

            List<Parameter> parameters = cancelDocumentParams.GetParameterItems("AdditionalInformation");//2.0
            cfdiParameters.AdditionalInformation = new AdditionalInformation[parameters.Count];
            int index = 0;
            foreach (Parameter param in parameters)
            {
                cfdiParameters.AdditionalInformation[index] = new AdditionalInformation();
                cfdiParameters.AdditionalInformation[index].Key = param.Key;
                cfdiParameters.AdditionalInformation[index].Value = param.Value;
                index++;
            }

            restInterface consumeService = null;

            if (_proxy != null)
            {
                consumeService = new restInterface(URLCancelacionCFD, _proxy);
            }
            else
            {
                consumeService = new restInterface(URLCancelacionCFD);
            }

            try
            {
                consumeService.request.Method = "POST";
                consumeService.request.Timeout = 120000;
                consumeService.request.ContentType = "application/json";
                consumeService.ConsumeServiceJson(cfdiParameters);

                PACResponce10 pacResponse = consumeService.DeserializeJson<PACResponce10>();//2.0

                switch (pacResponse.ResultType)
                {
                    case "SUCCESS":
                        // The result is the value of the CONSULTA_CFDI_RESULT entry.
                        resultado = pacResponse.ResponseList.Find(x => x.ResponseType == "CONSULTA_CFDI_RESULT").ResponseValue;
                        break;
                    case "FAIL":
                        var msg = "PAC_MESSAGE ";
                        var code = string.Empty;
                        foreach (ErrorMessage errorMessage in pacResponse.ErrorMessages)
                        {
                            msg += errorMessage.Message + (string.IsNullOrWhiteSpace(errorMessage.Detail) ? "" : separador + errorMessage.Detail);
                            code += errorMessage.Code + separador;
                        }
                        throw new ExceptionDSL(msg, code.Remove(code.Length - 1));
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (ex is System.Web.Services.Protocols.SoapException)
                    {
                        System.Web.Services.Protocols.SoapException e = ex as System.Web.Services.Protocols.SoapException;
                        if (e.Detail != null)
                        {
                            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(e.Detail.InnerText, "ExceptionHandling", 1, 1, System.Diagnostics.TraceEventType.Error, "Detail Pac", null));
                        }
                    }
                    throw ex;
                }
                catch
                {
                    throw ex;
                }
            }
            return resultado;
        }

        #endregion "Peticiones Cancelacion"

        /// <summary>
        /// Método que procesa los documentos por cancelar. Trata de encontrar coincidencias al momento de la petición de la
        /// cancelacion en el indice de los documentos para realizar el cambio de estatus.
        /// </summary>
        public void ProcessPrecancelDocs(CancelRetenciones.CancelacionFolios[] Folios)
        {
            if (StorageTypeList.getActualStorageName(_controlTag.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
            {
                foreach (CancelRetenciones.CancelacionFolios item in Folios)
                {
                    //Busca el folio en cancelacion en el indice y cambiar el estatus.
                    var doctos = _serviceIndex.SearchDocument(_controlTag.GuidDSL,
                                    "\"uuid:" + item.UUID + "\"");
                    if (doctos.rows.Count() > 0)
                    {
                        // In Lucene storage each hit row is a file name under _indexPath. Its text
                        // deserializes to metadata whose GuidDocument names the document to
                        // update. Only the first hit is used.
                        DigitalStorage.MetadataDocument metaDocument = new DigitalStorage.Documents.DocumentMetaData(new Guid(this.DesserializeMetadata(System.IO.File.ReadAllText(System.IO.Path.Combine(_indexPath, doctos.rows.First()))).GuidDocument), _controlTag.GuidDSL);
                        metaDocument.GetMetadata();
                        MetadataAppParam _metadataAppParam = new MetadataAppParam();
                        _metadataAppParam.AppType = MetadataAppType.DocumentoSat;
                        _metadataAppParam.ValueProperty = MetadataEstatus.Vigente.ToString();
                        metaDocument.SetMetadataApp(_metadataAppParam);
                        metaDocument.SetMetadata();
                    }
                }
            }
            else
            {
                Guid guidDocumento = Guid.Empty;
                foreach (CancelRetenciones.CancelacionFolios item in Folios)
                {
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    var doctos = ds.SearchDocument(_controlTag.GuidDSL,
                        "\"uuid:" + item.UUID + "\"");
                    if (doctos.rows.Count() > 0)
                    {

                        foreach (string _row in doctos.rows)
                        {
                            // In non-Lucene storage each row is a JSON list of index terms. The
                            // GuidDocument term is taken. With several rows, the last row that has
                            // one wins.
                            List<StorageBaseEntities.IndexTerm> _indexData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(_row);
                            if (_indexData != null)
                            {
                                foreach (StorageBaseEntities.IndexTerm item2 in _indexData)
                                {
                                    if (item2.Name == "GuidDocument")
                                    {
                                        guidDocumento = new Guid(item2.Value);
                                        break;
                                    }
                                }
                            }
                        }
                        // Guid.Empty means no row carried a GuidDocument term, and nothing is
                        // updated.
                        if (guidDocumento != Guid.Empty)
                        {
                            ds.SetMetadataAppWOSession(_controlTag.GuidDSL, guidDocumento.ToString(),
                            MetadataAppType.DocumentoSat, MetadataEstatus.Vigente.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Metodo que procesa la referencia de un documento cancelado
        /// </summary>
        public void ProcessCancelReferences()
        {
            if (StorageTypeList.getActualStorageName(_controlTag.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
            {
                foreach (DSLCommon.CFDI.AcuseFolios item in this._document.Folios)
                {
                    var doctos = _serviceIndex.SearchDocument(_controlTag.GuidDSL,
                                    "\"uuid:" + item.UUID + "\"");
                    if (doctos.rows.Count() > 0)
                    {

                        DigitalStorage.Documents.DocumentMetaData metaDocument = new DigitalStorage.Documents.DocumentMetaData(new Guid(this.DesserializeMetadata(System.IO.File.ReadAllText(System.IO.Path.Combine(_indexPath, doctos.rows.First()))).GuidDocument), _controlTag.GuidDSL);
                        metaDocument.GetMetadata();
                        MetadataDocumentRef Reference = new MetadataDocumentRef();
                        Reference.AggregationType = MetadataDocumentRefAggregationType.TsSimple;
                        Reference.ApplicationType = MetadataDocumentRefApplicationType.CancelarUUID;
                        Reference.Comment = "Acuse Cancelacion "
                                            + item.EstatusUUID
                                            + " UUID: "
                                            + item.UUID;
                        Reference.Guid = this.GuidDocument.ToString();
                        metaDocument.AddReference(Reference);
                        //Si se cancela correctamente, se puede cambiar el estado si no dejar en vigente

                        if (item.EstatusUUID == "201" || item.EstatusUUID == "202" || item.EstatusUUID == "1201" || item.EstatusUUID == "1202")
                        {
                            MetadataAppParam _metadataAppParam = new MetadataAppParam();
                            _metadataAppParam.AppType = MetadataAppType.DocumentoSat;
                            _metadataAppParam.ValueProperty = MetadataEstatus.Cancelado.ToString();
                            metaDocument.SetMetadataApp(_metadataAppParam);
                        }
                        metaDocument.SetMetadata();
                    }
                }
            }
            else
            {
                // guidDocumento is cleared for each folio, so a folio with no GuidDocument match
                // updates no document.
                Guid guidDocumento = Guid.Empty;
                foreach (DSLCommon.CFDI.AcuseFolios item in this._document.Folios)
                {
                    guidDocumento = Guid.Empty;
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    var doctos = ds.SearchDocument(_controlTag.GuidDSL,
                        "\"uuid:" + item.UUID + "\"");
                    if (doctos.rows.Count() > 0)
                    {

                        foreach (string _row in doctos.rows)
                        {
                            List<StorageBaseEntities.IndexTerm> _indexData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(_row);
                            if (_indexData != null)
                            {
                                foreach (StorageBaseEntities.IndexTerm item2 in _indexData)
                                {
                                    if (item2.Name == "GuidDocument")
                                    {
                                        guidDocumento = new Guid(item2.Value);
                                        break;
                                    }
                                }
                            }
                        }
                        if (guidDocumento != Guid.Empty)
                        {
                            DSLCommon.MetadataDocumentRef Reference = new DSLCommon.MetadataDocumentRef();
                            Reference.AggregationType = DSLCommon.MetadataDocumentRefAggregationType.TsSimple;
                            Reference.ApplicationType = DSLCommon.MetadataDocumentRefApplicationType.CancelarUUID;
                            Reference.Comment = "Acuse Cancelacion "
                                                + item.EstatusUUID
                                                + " UUID: "
                                                + item.UUID;
                            // The reference points back to this acuse document.
                            Reference.Guid = this.GuidDocument.ToString();
                            ds.SetReferenceWOSession(_controlTag.GuidDSL, guidDocumento.ToString(), Reference, 0);
                        }


                        //Si se cancela correctamente, se puede cambiar el estado si no dejar en vigente
                        if (guidDocumento != Guid.Empty && (item.EstatusUUID == "201" || item.EstatusUUID == "202" || item.EstatusUUID == "1201" || item.EstatusUUID == "1202"))
                        {
                            ds.SetMetadataAppWOSession(_controlTag.GuidDSL, guidDocumento.ToString(),
                            MetadataAppType.DocumentoSat, MetadataEstatus.Cancelado.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Método que cancela un documento un vez que esta es procesado por el PAC, puede ser retencion o un CFDI en general.
        /// </summary>
        public void cancelCFDIByUUID(string UUIDDoc, string docType)
        {
            // The Lucene branch always searches the uuid field and ignores docType.
            if (StorageTypeList.getActualStorageName(_controlTag.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
            {
                // The phrase query wraps "uuid:<UUID>" in quotes so the whole UUID is matched as
                // one term.
                var doctos = _serviceIndex.SearchDocument(_controlTag.GuidDSL,
                                "\"uuid:" + UUIDDoc + "\"");
                if (doctos.rows.Count() > 0)
                {

                    DigitalStorage.MetadataDocument metaDocument = new DigitalStorage.Documents.DocumentMetaData(new Guid(this.DesserializeMetadata(System.IO.File.ReadAllText(System.IO.Path.Combine(_indexPath, doctos.rows.First()))).GuidDocument), _controlTag.GuidDSL);
                    metaDocument.GetMetadata();
                    MetadataAppParam _metadataAppParam = new MetadataAppParam();
                    _metadataAppParam.AppType = MetadataAppType.DocumentoSat;
                    _metadataAppParam.ValueProperty = MetadataEstatus.Cancelado.ToString();
                    metaDocument.SetMetadataApp(_metadataAppParam);
                    metaDocument.SetMetadata();
                }
            }
            else
            {
                Guid guidDocumento = Guid.Empty;
                DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();

                string strCmp = string.Empty;

                // The comparison is case-insensitive, so "Cfdi" and "CFDI" both select the
                // uuid field.
                if (docType.ToUpper().Equals("CFDI"))
                {
                    strCmp = "\"uuid:";
                }
                else
                    strCmp = "\"UUIDRetenciones:";

                var doctos = ds.SearchDocument(_controlTag.GuidDSL,
                    strCmp + UUIDDoc + "\"");

                if (doctos.rows.Count() > 0)
                {

                    foreach (string _row in doctos.rows)
                    {
                        List<StorageBaseEntities.IndexTerm> _indexData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(_row);
                        if (_indexData != null)
                        {
                            foreach (StorageBaseEntities.IndexTerm item2 in _indexData)
                            {
                                if (item2.Name == "GuidDocument")
                                {
                                    guidDocumento = new Guid(item2.Value);
                                    break;
                                }
                            }
                        }
                    }
                    if (guidDocumento != Guid.Empty)
                    {

                        StorageBaseEntities.DocumentStatus _status = new StorageBaseEntities.DocumentStatus();
                        _status.DocumentGuid = guidDocumento;
                        _status.Status = (int)MetadataEstatus.Cancelado;
                        // docType is passed as the status type, so the caller's value must
                        // match the type names used by storage.
                        ds.SaveUpdateDocumentStatus(_controlTag.GuidDSL, _status, docType);
                    }
                }
            }
        }


        /// <summary>
        /// Metodo idéntico a ProcessCancelReferences pero sin verificación de estado de cancelación.
        /// </summary>
        public void ProcessCancelReferencesSinEstado(DSLCommon.CFDI.AcuseFolios[] Folios, string type)
        {
            if (StorageTypeList.getActualStorageName(_controlTag.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
            {
                foreach (DSLCommon.CFDI.AcuseFolios item in Folios)
                {
                    var doctos = _serviceIndex.SearchDocument(_controlTag.GuidDSL,
                                    "\"uuid:" + item.UUID + "\"");
                    if (doctos.rows.Count() > 0)
                    {

                        DigitalStorage.Documents.DocumentMetaData metaDocument = new DigitalStorage.Documents.DocumentMetaData(new Guid(this.DesserializeMetadata(System.IO.File.ReadAllText(System.IO.Path.Combine(_indexPath, doctos.rows.First()))).GuidDocument), _controlTag.GuidDSL);
                        metaDocument.GetMetadata();
                        MetadataDocumentRef Reference = new MetadataDocumentRef();
                        Reference.AggregationType = MetadataDocumentRefAggregationType.TsSimple;
                        Reference.ApplicationType = MetadataDocumentRefApplicationType.CancelarUUID;
                        Reference.Comment = "Acuse Cancelacion "
                                            + item.EstatusUUID
                                            + " UUID: "
                                            + item.UUID;
                        Reference.Guid = this.GuidDocument.ToString();
                        metaDocument.AddReference(Reference);

                        metaDocument.SetMetadata();
                    }
                }
            }
            else
            {
                Guid guidDocumento = Guid.Empty;
                foreach (DSLCommon.CFDI.AcuseFolios item in Folios)
                {
                    guidDocumento = Guid.Empty;
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    string strCmp = string.Empty;

                    // This comparison is case-sensitive: only "Cfdi" selects the uuid field, and
                    // "CFDI" would search UUIDRetenciones.
                    if (type == "Cfdi")
                    {
                        strCmp = "\"uuid:";
                    }
                    else
                        strCmp = "\"UUIDRetenciones:";

                    var doctos = ds.SearchDocument(_controlTag.GuidDSL,
                        strCmp + item.UUID + "\"");

                    if (doctos.rows.Count() > 0)
                    {

                        foreach (string _row in doctos.rows)
                        {
                            List<StorageBaseEntities.IndexTerm> _indexData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(_row);
                            if (_indexData != null)
                            {
                                foreach (StorageBaseEntities.IndexTerm item2 in _indexData)
                                {
                                    if (item2.Name == "GuidDocument")
                                    {
                                        guidDocumento = new Guid(item2.Value);
                                        break;
                                    }
                                }
                            }
                        }
                        if (guidDocumento != Guid.Empty)
                        {
                            DSLCommon.MetadataDocumentRef Reference = new DSLCommon.MetadataDocumentRef();
                            Reference.AggregationType = DSLCommon.MetadataDocumentRefAggregationType.TsSimple;
                            Reference.ApplicationType = DSLCommon.MetadataDocumentRefApplicationType.CancelarUUID;
                            Reference.Comment = "Acuse Cancelacion "
                                                + item.EstatusUUID
                                                + " UUID: "
                                                + item.UUID;
                            Reference.Guid = this.GuidDocument.ToString();
                            ds.SetReferenceWOSession(_controlTag.GuidDSL, guidDocumento.ToString(), Reference, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores an acceptance or rejection acuse on this document and adds a reference to it on
        /// every folio listed in the acuse.
        /// </summary>
        private void procesarAceptarRechazarFolio(string strXmlAcuse, string storageName, string typeDoc = "")
        {
            //Se realiza un update al documento padre a que ya se le realizo una aceptacion.
            if (storageName.Equals("Lucene"))
            {
                // The acuse replaces the content of this document, and its status becomes Activo,
                // before the related folios are processed.
                DigitalStorage.Documents.DocumentComprobante _comprobante = new DigitalStorage.Documents.DocumentComprobante(base._indexName, base.GuidDocument, strXmlAcuse);
                _comprobante.SetDocument(strXmlAcuse);
                _comprobante.SetMetadata(MetadataEstatus.Activo, true);
            }
            else
            {
                StorageBaseEntities.DocumentComprobante _comprobante = new StorageBaseEntities.DocumentComprobante(base._indexName, base.GuidDocument, strXmlAcuse);
                _comprobante.SetDocument(strXmlAcuse);
                _comprobante.SetMetadata(MetadataEstatus.Activo, true);
            }

            // Folios and UUID elements are matched by local name, so any namespace prefix in the
            // acuse is accepted. Each Folios element must contain at least one UUID, or First
            // throws.
            IEnumerable<DSLCommon.CFDI.AcuseFolios> _foliosList = from p in System.Xml.Linq.XDocument.Parse(strXmlAcuse).Descendants()
                                                                  where (p.Name.LocalName == "Folios")
                                                                  select new DSLCommon.CFDI.AcuseFolios
                                                                  {
                                                                      UUID = (from c in p.Descendants()
                                                                              where (c.Name.LocalName == "UUID")
                                                                              select c.Value).First(),
                                                                  };

            foreach (var folio in _foliosList)
            {
                if (storageName.Equals("Lucene"))
                {
                    var doctos = _serviceIndex.SearchDocument(_controlTag.GuidDSL,
                                    "\"uuid:" + folio.UUID + "\"");
                    if (doctos.rows.Count() > 0)
                    {

                        DigitalStorage.Documents.DocumentMetaData metaDocument = new DigitalStorage.Documents.DocumentMetaData(new Guid(this.DesserializeMetadata(System.IO.File.ReadAllText(System.IO.Path.Combine(_indexPath, doctos.rows.First()))).GuidDocument), _controlTag.GuidDSL);
                        metaDocument.GetMetadata();
                        MetadataDocumentRef Reference = new MetadataDocumentRef();
                        Reference.AggregationType = MetadataDocumentRefAggregationType.TsSimple;
                        Reference.ApplicationType = MetadataDocumentRefApplicationType.CancelarUUID;
                        Reference.Comment = "Acuse Aceptacion-Rechazo";
                        Reference.Guid = this.GuidDocument.ToString();
                        metaDocument.AddReference(Reference);

                        metaDocument.SetMetadata();
                    }
                }
                else
                {
                    Guid guidDocumento = Guid.Empty;

                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    string strCmp = string.Empty;

                    // Upper-cased comparison, so "CFDI" from AceptacionRechazo selects uuid, and
                    // the empty default selects UUIDRetenciones.
                    if (typeDoc.ToUpper().Equals("CFDI"))
                    {
                        strCmp = "\"uuid:";
                    }
                    else
                        strCmp = "\"UUIDRetenciones:";

                    var doctos = ds.SearchDocument(_controlTag.GuidDSL,
                        strCmp + folio.UUID + "\"");

                    if (doctos.rows.Count() > 0)
                    {

                        foreach (string _row in doctos.rows)
                        {
                            List<StorageBaseEntities.IndexTerm> _indexData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(_row);
                            if (_indexData != null)
                            {
                                foreach (StorageBaseEntities.IndexTerm item2 in _indexData)
                                {
                                    if (item2.Name == "GuidDocument")
                                    {
                                        guidDocumento = new Guid(item2.Value);
                                        break;
                                    }
                                }
                            }
                        }
                        if (guidDocumento != Guid.Empty)
                        {
                            DSLCommon.MetadataDocumentRef Reference = new DSLCommon.MetadataDocumentRef();
                            Reference.AggregationType = DSLCommon.MetadataDocumentRefAggregationType.TsSimple;
                            Reference.ApplicationType = DSLCommon.MetadataDocumentRefApplicationType.CancelarUUID;
                            Reference.Comment = "Acuse Aceptacion-Rechazo";
                            Reference.Guid = this.GuidDocument.ToString();

                            ds.SetReferenceWOSession(_controlTag.GuidDSL, guidDocumento.ToString(), Reference, 0);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds a reference to this acuse on each folio's document and sets Cancelado for the
        /// accepted status codes. In non-Lucene storage, type chooses the index field and the
        /// status type.
        /// </summary>
        public void ProcessCancelReferences(DSLCommon.CFDI.AcuseFolios[] Folios, string type)
        {
            if (StorageTypeList.getActualStorageName(_controlTag.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
            {
                foreach (DSLCommon.CFDI.AcuseFolios item in Folios)
                {
                    var doctos = _serviceIndex.SearchDocument(_controlTag.GuidDSL,
                                    "\"uuid:" + item.UUID + "\"");
                    if (doctos.rows.Count() > 0)
                    {

                        DigitalStorage.Documents.DocumentMetaData metaDocument = new DigitalStorage.Documents.DocumentMetaData(new Guid(this.DesserializeMetadata(System.IO.File.ReadAllText(System.IO.Path.Combine(_indexPath, doctos.rows.First()))).GuidDocument), _controlTag.GuidDSL);
                        metaDocument.GetMetadata();
                        MetadataDocumentRef Reference = new MetadataDocumentRef();
                        Reference.AggregationType = MetadataDocumentRefAggregationType.TsSimple;
                        Reference.ApplicationType = MetadataDocumentRefApplicationType.CancelarUUID;
                        Reference.Comment = "Acuse Cancelacion "
                                            + item.EstatusUUID
                                            + " UUID: "
                                            + item.UUID;
                        Reference.Guid = this.GuidDocument.ToString();
                        metaDocument.AddReference(Reference);
                        //Si se cancela correctamente, se puede cambiar el estado si no dejar en vigente

                        if (item.EstatusUUID == "201" || item.EstatusUUID == "202" || item.EstatusUUID == "1201" || item.EstatusUUID == "1202")
                        {
                            MetadataAppParam _metadataAppParam = new MetadataAppParam();
                            _metadataAppParam.AppType = MetadataAppType.DocumentoSat;
                            _metadataAppParam.ValueProperty = MetadataEstatus.Cancelado.ToString();
                            metaDocument.SetMetadataApp(_metadataAppParam);
                        }
                        metaDocument.SetMetadata();
                    }
                }
            }
            else
            {
                Guid guidDocumento = Guid.Empty;
                foreach (DSLCommon.CFDI.AcuseFolios item in Folios)
                {
                    guidDocumento = Guid.Empty;
                    DigitalStorage.DigitalStorage ds = new DigitalStorage.DigitalStorage();
                    string strCmp = string.Empty;
                    // Case-sensitive: only "Cfdi" searches by uuid. Any other value, including
                    // "Retenciones", searches UUIDRetenciones.
                    if (type == "Cfdi")
                    {
                        strCmp = "\"uuid:";
                    }
                    else
                        strCmp = "\"UUIDRetenciones:";

                    var doctos = ds.SearchDocument(_controlTag.GuidDSL,
                        strCmp + item.UUID + "\"");

                    if (doctos.rows.Count() > 0)
                    {

                        foreach (string _row in doctos.rows)
                        {
                            List<StorageBaseEntities.IndexTerm> _indexData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<StorageBaseEntities.IndexTerm>>(_row);
                            if (_indexData != null)
                            {
                                foreach (StorageBaseEntities.IndexTerm item2 in _indexData)
                                {
                                    if (item2.Name == "GuidDocument")
                                    {
                                        guidDocumento = new Guid(item2.Value);
                                        break;
                                    }
                                }
                            }
                        }
                        if (guidDocumento != Guid.Empty)
                        {
                            DSLCommon.MetadataDocumentRef Reference = new DSLCommon.MetadataDocumentRef();
                            Reference.AggregationType = DSLCommon.MetadataDocumentRefAggregationType.TsSimple;
                            Reference.ApplicationType = DSLCommon.MetadataDocumentRefApplicationType.CancelarUUID;
                            Reference.Comment = "Acuse Cancelacion "
                                                + item.EstatusUUID
                                                + " UUID: "
                                                + item.UUID;
                            Reference.Guid = this.GuidDocument.ToString();
                            ds.SetReferenceWOSession(_controlTag.GuidDSL, guidDocumento.ToString(), Reference, 0);
                        }


                        //Si se cancela correctamente, se puede cambiar el estado si no dejar en vigente
                        if (guidDocumento != Guid.Empty && (item.EstatusUUID == "201" || item.EstatusUUID == "202" || item.EstatusUUID == "1201" || item.EstatusUUID == "1202"))
                        {
                            StorageBaseEntities.DocumentStatus _status = new StorageBaseEntities.DocumentStatus();
                            _status.DocumentGuid = guidDocumento;
                            _status.Status = (int)MetadataEstatus.Cancelado;
                            // The status type passed is "Cfdi" or "Retenciones", matching the
                            // index field that was searched.
                            ds.SaveUpdateDocumentStatus(_controlTag.GuidDSL, _status, type);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads and validates the certificate for the RFC from the storage backend in use. It
        /// throws code 12001 on any validation error and otherwise returns the response holding the
        /// PFX.
        /// </summary>
        private DSLCommon.ValidateCerResponse getValidCertificate(string rfc, string pass)
        {
            ValidateCerResponse _validateCerResponse;

            if (StorageTypeList.getActualStorageName(_indexName, STR_COMPANY, false).Equals("Lucene"))
            {
                DigitalStorage.Documents.DocumentCertificate _certificate = new DocumentCertificate(_indexName, this._guidCertificate, rfc);
                _certificate.GetDocument();
                _validateCerResponse = _certificate.ValidateDocument(pass);
            }
            else
            {
                DigitalStorage.DigitalStorage _digitalStorage = new DigitalStorage.DigitalStorage();
                Certificado _cer = _digitalStorage.getCertificateCompleteWOSession(_indexName, this._guidCertificate.ToString(), rfc);

                StorageBaseEntities.DocumentCertificate _certificate = new StorageBaseEntities.DocumentCertificate(_indexName, this._guidCertificate, rfc, _cer);
                _certificate.GetDocument();
                _validateCerResponse = _certificate.ValidateDocument(pass);
            }

            if (_validateCerResponse.HasError)
            {
                throw new ExceptionDSL(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage), "12001",
                    new Exception(_validateCerResponse.GetErrorMessageFromArray(_validateCerResponse.ErrorMessage)));
            }

            return _validateCerResponse;
        }
    }
}
