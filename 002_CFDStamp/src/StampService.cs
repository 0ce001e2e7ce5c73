using System;
using System.Collections.Generic;
using System.Linq;
using DSLCommon;
using SaciEntities.Sessions;
using SaciEntities.Sessions.Etc;
using SaciEntities.Indexer;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using DigitalStorage;
using Microsoft.SqlServer.Server;
using SaciEntities.Security;

namespace CFDStamp
{
    /// <summary>
    /// Marks the class as a WCF service implementation of IStampService.
    /// </summary>
    [System.ServiceModel.ServiceBehavior]
    [Implement.WatcherFile]
    public class StampService : IStampService
    {
        /// <summary>
        /// Session service client created once per instance. Only SessionLoad uses it; the other
        /// methods that need a session create their own SessionServicesClient.
        /// </summary>
        private SaciReferences.SessionsServices.ISessionServices _sessionService;
        /// <summary>
        /// Second argument to every getActualStorageName call, so all storage-type lookups in this
        /// class ask for the company-level setting.
        /// </summary>
        private const string STR_COMPANY = "company"; 
	 	/// <summary>
	 	/// Parameter group name for the session entries ("indexname", "id") handed to DoctoBase,
	 	/// kept apart from the "document" group.
	 	/// </summary>
	 	private const string STR_SESSION = "session"; 
        
        /// <summary>
        /// Creates the session client that SessionLoad uses to read each caller's ObSession.
        /// </summary>
        public StampService()
        {
            _sessionService = new SaciReferences.SessionsServices.SessionServicesClient();
        }

        /// <summary>
        /// Returns the entry for key, or null when the key is absent, instead of the
        /// KeyNotFoundException the indexer would throw. SetDocumentsMetadataStreaming_worker uses
        /// it to read "uploadDoc".
        /// </summary>
        private object getValueIfExistDictionary(Dictionary<string, object> parameters, string key)
        {
            if (parameters.ContainsKey(key))
            {
                return parameters[key];
            }
            return null;
        }

        /// <summary>
        /// The password arrives Base64-encoded and is turned back into text with Encoding.Default,
        /// the system's ANSI code page, so callers must encode it with the same code page. Invalid
        /// Base64 throws FormatException here, before IssueBase's try block.
        /// </summary>
        public string Issue(string guidSession, string guidCertificate, string password, string guidDocument, DSLCommon.CFD.Comprobante comprobante)
        {
            byte[] bytes = Convert.FromBase64String(password);
            password = System.Text.Encoding.Default.GetString(bytes);
            return IssueBase(guidSession, guidCertificate, password, guidDocument, comprobante);
        }

        /// <summary>
        /// Settles which document guid to issue under, returns at once if that document is already
        /// Emitido, and otherwise starts issuing on a thread-pool thread. It returns the guid
        /// string without waiting for the issue to finish; on an error before the guid is settled,
        /// it returns an empty string.
        /// </summary>
        [Feature("CFBE57C2-491D-4CE6-B0DD-5A0C3A7DC5C3")]
        public string IssueBase(string guidSession, string guidCertificate, string password, string guidDocument, DSLCommon.CFD.Comprobante comprobante)
        {
            // new Guid() is Guid.Empty; the branches below overwrite it.
            Guid guid = new Guid();
            bool isNewDocument = false;
            string retDoc = string.Empty;
            try
            {
                Guid guidCertificateGuid = DSLCommon.Utilities.GuidHandler.GetGuid(guidCertificate);
                // SessionLoad throws ExceptionDSL "12401" when loading or authorization fails; the
                // outer catch takes it.
                ObSession obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                // A null or empty guidDocument means a new document: a fresh guid is generated,
                // and isNewDocument allows the Pendiente status to be written below only for such
                // new documents.
                if (string.IsNullOrEmpty(guidDocument))
                {
                    guid = Guid.NewGuid();
                    isNewDocument = true;
                }
                else
                {
                    // new Guid(string) throws FormatException on a malformed id; the outer catch
                    // handles it.
                    guid = new Guid(guidDocument);
                }

                // The backend chosen here is looked up again at the status check below, so both
                // phases take the same branch.
                string strStorageType = StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                // string.Equals is ordinal and case-sensitive, so only the exact text "Lucene"
                // selects this branch.
                if (strStorageType.Equals("Lucene"))
                {
                    // Builds the document from the comprobante, and fills its body before
                    // IsDuplicated runs. IsDuplicated is read as Guid.Empty for no match,
                    // otherwise as the guid of the matching stored document.
                    DigitalStorage.Documents.DocumentCFD doc = new DigitalStorage.Documents.DocumentCFD(obSession.ControlTagSaci.GuidDSL, guid, comprobante, obSession.ControlTagSaci.timeZone);
                    doc.SetDocumentBody();
                    Guid alreadyExistDocument = doc.IsDuplicated();
                    if (alreadyExistDocument != Guid.Empty)
                    {
                        // On a duplicate, the existing document's guid replaces the requested or
                        // generated one. The caller then gets the stored document's id, its status
                        // decides what happens next, and no Pendiente status is written.
                        if (!alreadyExistDocument.Equals(guid))
                        {
                            guid = alreadyExistDocument;
                        }
                    }
                    else
                    {
                        // Pendiente is written only for a document that is both new and not a
                        // duplicate. An explicit guidDocument keeps whatever status is already
                        // stored.
                        if (isNewDocument)
                        {
                            new DocumentStatusDS(guid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Pendiente);
                        }
                    }
                }
                else
                {
                    Guid guidDocumentDuplicated = Guid.Empty;
                    IDigitalStorage idigitalStorage = new DigitalStorage.DigitalStorage();
                    
                    // The non-Lucene backend detects duplicates by a hash of the serialized
                    // comprobante, searched as a single quoted "hash:" term.
                    string hashComprobante = Util.GetHashCodeFromString(Serializer.SerializeObject(comprobante));
                    QueryViewerRows qvr = idigitalStorage.SearchDocument(obSession.ControlTagSaci.GuidDSL, "\"hash:" + hashComprobante + "\"");
                    // Each row is a JSON list of IndexTerm. The break leaves only the inner loop,
                    // so when several rows hold a GuidDocument term, the last such row sets
                    // guidDocumentDuplicated.
                    foreach (string qvrSingle in qvr.rows)
                    {
                        List<StorageBaseEntities.IndexTerm> terms = Newtonsoft.Json.JsonConvert.DeserializeObject <List<StorageBaseEntities.IndexTerm>>(qvrSingle);
                        if (terms != null)
                        {
                            foreach (StorageBaseEntities.IndexTerm term in terms)
                            {
                                if (term.Name == "GuidDocument")
                                {
                                    // A GuidDocument term whose value is not a valid guid throws
                                    // FormatException, which the outer catch handles.
                                    guidDocumentDuplicated = new Guid(term.Value);
                                    break;
                                }
                            }
                        }
                    }

                    if (guidDocumentDuplicated != Guid.Empty)
                    {
                        if (!guidDocumentDuplicated.Equals(guid))
                        {
                            guid = guidDocumentDuplicated;
                        }
                    }
                    else
                    {
                        if (isNewDocument)
                        {
                            // This backend writes the status through the session guid, while the
                            // Lucene branch writes it with the company GuidDSL.
                            idigitalStorage.SetMetadataApp(guidSession, guid.ToString(), MetadataAppType.estado, MetadataEstatus.Pendiente.ToString());
                        }
                    }
                }

                // From here on, the method returns the settled guid even if the status check below
                // fails and HandleError returns.
                retDoc = guid.ToString();

                // NoDefinido stays in place when no usable status is found, which starts the
                // fallbacks below.
                MetadataEstatus metadataEstatus = MetadataEstatus.NoDefinido;
                
                if (strStorageType.Equals("Lucene"))
                {
                    DigitalStorage.Context.DocumentStatus docStatus = new DigitalStorage.DocumentStatusDS(guid, obSession.ControlTagSaci.GuidDSL).GetDocumentStatus();
                    // Enum.IsDefined guards the cast: a stored Status number with no
                    // MetadataEstatus member leaves NoDefinido instead of producing an unnamed
                    // enum value.
                    if (Enum.IsDefined(typeof(MetadataEstatus), docStatus.Status))
                    {
                        metadataEstatus = (MetadataEstatus) docStatus.Status;
                    }

                    if (metadataEstatus == MetadataEstatus.NoDefinido)
                    {
                        // Fallback for a missing status: the stored document's metadata is read,
                        // and its MetadataApp is round-tripped through Serializer to get a
                        // MetadataEstatus.
                        Metadata md = new DigitalStorage.Documents.DocumentCFD(obSession.ControlTagSaci.GuidDSL, guid, obSession.ControlTagSaci.timeZone).GetMetadata();
                        if (md!=null)
                        {
                            metadataEstatus = Serializer.DeserializeObject<MetadataEstatus>(Serializer.SerializeObject(md.MetadataApp));
                        }
                        // When neither source gives a status, Pendiente is written to the status
                        // store for this guid.
                        if (metadataEstatus == MetadataEstatus.NoDefinido)
                        {
                            new DocumentStatusDS(guid, obSession.ControlTagSaci.GuidDSL).SaveUpdateDocumentStatus(MetadataEstatus.Pendiente);
                        }
                    }
                }
                else
                {
                    IDigitalStorage idigitalStorage = new DigitalStorage.DigitalStorage();
                    // The non-Lucene backend reads the status by session guid and document id.
                    metadataEstatus = idigitalStorage.GetDocumentStatus(guidSession, guid.ToString());
                    if (metadataEstatus == MetadataEstatus.NoDefinido)
                    {
                        idigitalStorage.SetMetadataApp(guidSession, guid.ToString(), MetadataAppType.estado, MetadataEstatus.Pendiente.ToString());
                    }
                }


                // An already issued document is not issued again; the call returns its guid, so
                // repeating a request for the same document does not stamp it twice.
                if (metadataEstatus== MetadataEstatus.Emitido)
                {
                    return guid.ToString();
                }
                // Any other status except Pendiente, such as Generado, raises error 12026; the
                // outer catch handles it.
                if (metadataEstatus != MetadataEstatus.Pendiente)
                {
                    throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12026").SaciMessage, "12026", new Exception(DSLErrorHandler.DSLErrorConvert("12026").SaciMessage));
                }

                // BeginInvoke runs IssueCFD on a thread-pool thread, with no callback and no
                // EndInvoke. IssueCFD's result and exceptions never reach this method. Delegate
                // BeginInvoke works only on .NET Framework.
                CallAsyncServices callAsyncServices = new CallAsyncServices();
                CallAsyncServices.AsyncIssueCFD caller = new CallAsyncServices.AsyncIssueCFD(callAsyncServices.IssueCFD);
                caller.BeginInvoke(obSession.ControlTagSaci.GuidDSL, guidCertificateGuid, guid, comprobante, obSession.ControlTagSaci, password, null, null);

            }
            catch (Exception ex)
            {
                // Handles every failure above, including the 12026 status error and the 12401
                // session error.
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return retDoc;
        }

        /// <summary>
        /// Returns TimeDifference's current time for the session's application type. Type.Web is
        /// used when the session has no application.
        /// </summary>
        public DateTime GetCurrenPactDateTime(string guidSession)
        {
            Session session = new Session();
            session.guid = guidSession;
            try
            {
                SaciReferences.SessionsServices.SessionServicesClient serviceSession = new SaciReferences.SessionsServices.SessionServicesClient();
                session = serviceSession.GetSession(session);
                // Called only for its effect; the returned value is not used.
                serviceSession.GetValue(session, "VersionXSD");
            }
            catch (Exception exception) // session desconocido o ex service
            {
                // Lookup failures are only logged, and the method goes on with the locally built
                // Session.
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("NoCatched: " + exception.Message);
            }
            // If GetSession threw, session is the local object that holds only the guid; a null
            // aplication then selects Type.Web.
            return (new TimeDifference(session.aplication == null ? SaciEntities.Sessions.Type.Web : session.aplication.type)).GetCurrenPactDateTime();
        }


        /// <summary>
        /// Builds DoctoBase parameters from the stored XML and type, and returns the seal it
        /// computes. Errors are only logged, never passed to HandleError, so any failure returns an
        /// empty string.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string GetSello(string guidSession, string guidDocument)
        {
            string retDoc = string.Empty;
            DocumentParameters parameters = new DocumentParameters();
            // Version sent to DoctoBase with every parameter set built in this class.
            parameters.Version = "1.0";
            try
            {
                ObSession obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                Session session = new Session();
                session.guid = guidSession;
                try
                {
                    SaciReferences.SessionsServices.SessionServicesClient serviceSession = new SaciReferences.SessionsServices.SessionServicesClient();
                    session = serviceSession.GetSession(session);
                }
                catch (Exception exception) // session desconocido o ex service
                {
                    Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("NoCatched: " + exception.Message);
                }
                IDigitalStorage repo = new DigitalStorage.DigitalStorage();
                // The stored document type becomes the "type" parameter with "timbre" appended; a
                // type printing as "cfdi" becomes "cfditimbre".
                MetadataType documentType = repo.GetDocumentType(guidSession, guidDocument);
                string xmlDocument;
                xmlDocument = repo.GetXMLDocument(guidSession, guidDocument);
                // Each Parameter is addressed by its Type group plus Key, so "id" appears twice:
                // once as the session id, once as the document id.
                parameters.Parameters.Add(new Parameter { Type = STR_SESSION,    Key = "indexname", Value = obSession.ControlTagSaci.GuidDSL });
                parameters.Parameters.Add(new Parameter { Type = STR_SESSION,    Key = "id",        Value = obSession.Guid });
                parameters.Parameters.Add(new Parameter { Type = "document",  Key = "id",        Value = guidDocument });
                parameters.Parameters.Add(new Parameter { Type = "document",  Key = "type",      Value = documentType.ToString() + "timbre" });
                parameters.Parameters.Add(new Parameter { Type = "document",  Key = "xml",       Value = xmlDocument });
                DoctoDigital.DoctoBase doc = new DoctoDigital.DoctoBase(parameters);
                retDoc = doc.GetSello();

                
            }
            catch (Exception ex)
            {
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("NoCatched: " + ex.Message);
            }
            return retDoc;
        }

        /// <summary>
        /// TryParse reports format only and never throws, which lets GetOriginalString pick its
        /// branch without an exception.
        /// </summary>
        private bool isGuid(string toTest)
        {
            Guid guidOut;
            return Guid.TryParse(toTest, out guidOut);
        }

        /// <summary>
        /// Returns the original string of either the timbre or the comprobante. The documentType
        /// argument picks which one; the type read from storage only fills the "type" parameter.
        /// guidSession is either a plain session guid or a composite value that carries an index
        /// name.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string GetOriginalString(string guidSession, string guidDocument, MetadataType documentType)
        {
            DocumentParameters parameters = new DocumentParameters();
            parameters.Version = "1.0";
            string retDoc = string.Empty;
            try
            {
                DigitalStorage.DigitalStorage repo = new DigitalStorage.DigitalStorage();
                ObSession obSession;

                if (isGuid(guidSession))
                {
                    // Plain-guid path: the session supplies the index name (GuidDSL) and the
                    // session id parameter.
                    obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                    Session session = new Session();
                    session.guid = guidSession;
                    // As in GetSello, a failed session lookup is only logged here; the outer work
                    // continues.
                    try
                    {
                        SaciReferences.SessionsServices.SessionServicesClient serviceSession = new SaciReferences.SessionsServices.SessionServicesClient();
                        session = serviceSession.GetSession(session);
                    }
                    catch (Exception exception) // session desconocido o ex service
                    {
                        Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("NoCatched: " + exception.Message);
                    }
                    MetadataType docType = repo.GetDocumentType(guidSession, guidDocument);
                    string xmlDocument = repo.GetXMLDocument(guidSession, guidDocument);
                    parameters.Parameters.Add(new Parameter { Type = STR_SESSION, Key = "indexname", Value = obSession.ControlTagSaci.GuidDSL });
                    parameters.Parameters.Add(new Parameter { Type = STR_SESSION, Key = "id", Value = obSession.Guid });
                    parameters.Parameters.Add(new Parameter { Type = "document", Key = "id", Value = guidDocument });
                    parameters.Parameters.Add(new Parameter { Type = "document", Key = "type", Value = docType.ToString() + "timbre" });
                    parameters.Parameters.Add(new Parameter { Type = "document", Key = "xml", Value = xmlDocument });
                }
                else
                {

                    // Composite form "<session>■<index>": part 0 is loaded and authorized as the
                    // session, part 1 is the index name used for the session-less storage calls.
                    // Without the '■' separator the array has one element, and guidAux[1] throws
                    // IndexOutOfRangeException, which the outer catch handles.
                    string[] guidAux = guidSession.Split('■');
                    // The returned session is discarded; the call still authorizes part 0 and
                    // throws 12401 when it fails.
                    SessionLoad(guidAux[0], System.Reflection.MethodBase.GetCurrentMethod());
                    // Type and XML are read by index name, through the WOSession and GetXMLString
                    // variants, instead of by session.
                    MetadataType docType = repo.GetDocumentTypeWOSession(guidAux[1], guidDocument);
                    string xmlDocument = repo.GetXMLString(guidAux[1], guidDocument);
                    parameters.Parameters.Add(new Parameter { Type = STR_SESSION, Key = "indexname", Value = guidAux[1] });
                    // In this branch the session "id" parameter carries the whole composite
                    // string, not just part 0.
                    parameters.Parameters.Add(new Parameter { Type = STR_SESSION, Key = "id", Value = guidSession });
                    parameters.Parameters.Add(new Parameter { Type = "document", Key = "id", Value = guidDocument });
                    parameters.Parameters.Add(new Parameter { Type = "document", Key = "type", Value = docType.ToString() + "timbre" });
                    parameters.Parameters.Add(new Parameter { Type = "document", Key = "xml", Value = xmlDocument });
                }
                DoctoDigital.DoctoBase doc = new DoctoDigital.DoctoBase(parameters);
                // timbrefiscaldigital asks for the timbre's original string; every other type gets
                // the comprobante's.
                if (documentType == MetadataType.timbrefiscaldigital)
                {
                    retDoc = doc.GetOriginalStringTimbreFiscal();
                }
                else
                {
                    retDoc = doc.GetOriginalStringComprobante();
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return retDoc;
        }

        /// <summary>
        /// Returns the document's TimbreFiscalDigital, taken from the fiscal-document object for
        /// Lucene and from the stored XML otherwise. On any failure the caller gets the empty
        /// instance built at the start.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public DSLCommon.CFDI.TimbreFiscalDigital GetTimbre(string guidSession, string guidDocument)
        {
            DSLCommon.CFDI.TimbreFiscalDigital retDoc =
                new DSLCommon.CFDI.TimbreFiscalDigital();
            try
            {
                Guid guid = DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);
                ObSession obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                var documentFactory = new Implement.FiscalDocumentFactory();
                // The factory builds the document for the company index and the parsed document
                // guid, with Guid.Empty as the second argument.
                var fiscalDocument = documentFactory.CreateDocument(obSession.ControlTagSaci.GuidDSL, System.Guid.Empty, guid, obSession.ControlTagSaci);

                string strStorageType =
                    StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                if (strStorageType.Equals("Lucene"))
                {
                    // Util.HasMethod checks by reflection before each call. When present,
                    // GetDocument loads the stored content before GetTimbreFiscal reads from it.
                    if (Util.HasMethod(fiscalDocument, "GetDocument"))
                    {
                        ((DigitalStorage.Interface.IDocument)fiscalDocument).GetDocument();
                    }

                    if (Util.HasMethod(fiscalDocument, "GetTimbreFiscal"))
                    {
                        retDoc = fiscalDocument.GetTimbreFiscal();
                    }
                }
                else
                {
                    XmlElement timbreFiscal = null;
                    XmlDocument xmlDoc = new XmlDocument();
                    IDigitalStorage repo = new DigitalStorage.DigitalStorage();
                    xmlDoc.LoadXml(repo.GetXMLDocument(guidSession, guidDocument));
                    // local-name() ignores namespace prefixes, so this finds Complemento directly
                    // under a root element named Comprobante, whatever namespace the document
                    // uses.
                    XmlNode node = xmlDoc.SelectSingleNode("/*[local-name()='Comprobante']/*[local-name()='Complemento']");
                    if (node != null)
                    {
                        // foreach casts each child node to XmlElement, so a comment or text node
                        // inside Complemento raises InvalidCastException, which the catch handles.
                        foreach (XmlElement element in node)
                        {
                            // The name is lower-cased and matched with or without the "tfd"
                            // prefix. If several children match, the last one is kept.
                            switch (element.Name.ToLower())
                            {
                                case "tfd:timbrefiscaldigital":
                                    timbreFiscal = element;
                                    break;
                                case "timbrefiscaldigital":
                                    timbreFiscal = element;
                                    break;
                            }
                        }
                    }
                    // When no timbre element was found, timbreFiscal is null and OuterXml throws
                    // NullReferenceException. The catch handles it, and retDoc stays the empty
                    // instance.
                    retDoc = Serializer.DeserializeObject<DSLCommon.CFDI.TimbreFiscalDigital>(timbreFiscal.OuterXml);
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return retDoc;
        }

        /// <summary>
        /// Finds the ValidationResult linked to a document and copies in issue date, folio, serie
        /// and issuer RFC from the document itself. Only the first search row is used. When nothing
        /// is linked, it returns an empty ValidationDocument.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public Implement.Validation.ValidationDocument GetValidationDocument(string guidSession, string guidDocument)
        {
            Implement.Validation.ValidationDocument validationDoc = new Implement.Validation.ValidationDocument();
            try
            {
                Guid guid = DSLCommon.Utilities.GuidHandler.GetGuid(guidDocument);
                ObSession obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                IDigitalStorage repo = new DigitalStorage.DigitalStorage();
                string strStorageType = StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);
                string query = string.Empty;
                string guidValidationResult = string.Empty;
                Implement.Validation.ValidationResult complementDoc = new Implement.Validation.ValidationResult();
                if (strStorageType == "Lucene")
                {
                    // The Lucene query needs two quoted terms: a reference to this document and
                    // the ValidationResult type.
                    query = "\"guidReference:" + guidDocument + "\" \"type:ValidationResult\"";
                }
                else
                {
                    // The non-Lucene backend takes the first associated ValidationResult, loads
                    // its XML at once into complementDoc, and searches by that guid only to
                    // confirm a row exists.
                    foreach (DocumentRef docRef in repo.GetAssociatedDocuments(guidSession, guidDocument))
                    {
                        if (docRef.DocumentType == MetadataType.ValidationResult)
                        {
                            guidValidationResult = docRef.GuidDocument;
                            query = "\"guid:" + guidValidationResult + "\"";
                            complementDoc = Serializer.DeserializeObject<Implement.Validation.ValidationResult>(repo.GetXMLDocument(guidSession, guidValidationResult));
                            break;
                        }
                    }
                }

                // An empty query means no ValidationResult is linked, so the search is skipped and
                // validationDoc stays empty.
                if (query != null && query != "")
                {
                    QueryViewerRows qvr = repo.SearchDocument(obSession.ControlTagSaci.GuidDSL, query);
                    if (qvr.rows.Count()>0)
                    {
                        // Every branch below ends with break, so at most the first row is
                        // processed.
                        foreach (string qvrSingle in qvr.rows)
                        {
                            if (strStorageType == "Lucene")
                            {
                                CFDStamp.Documents.DocumentValidationResult document =
                                    new CFDStamp.Documents.DocumentValidationResult(obSession.ControlTagSaci.GuidDSL,
                                        qvrSingle);
                                // The Lucene backend rebuilds the result from the row content; the
                                // other backend reuses complementDoc.
                                validationDoc.Result = (Implement.Validation.ValidationResult)document.GetDocument();
                            }
                            else
                            {
                                validationDoc.Result = complementDoc;
                            }

                            if (validationDoc.Result != null)
                            {
                                validationDoc.DocumentType = validationDoc.Result.documentType;
                                // For a CFDI the issuer data comes from the comprobante itself.
                                // ToShortDateString uses the current culture. A missing Emisor
                                // gives an empty RFC, and the RFC is always upper-cased.
                                if (validationDoc.Result.documentType == MetadataType.cfdi)
                                {
                                    if (strStorageType.Equals("Lucene"))
                                    {
                                        // Loads the original document by the guid parsed from
                                        // guidDocument, not by the validation result's id.
                                        DSLCommon.CFD.Comprobante comprobante = (DSLCommon.CFD.Comprobante)new DigitalStorage.Documents.DocumentCFD(obSession.ControlTagSaci.GuidDSL, guid, obSession.ControlTagSaci.timeZone).GetDocument();

                                        validationDoc.Result.DateIssue = comprobante.fecha.ToShortDateString();
                                        validationDoc.Result.Number = comprobante.folio;
                                        validationDoc.Result.Serial = comprobante.serie;
                                        validationDoc.Result.RFCIssuer = comprobante.Emisor != null ? comprobante.Emisor.rfc:"";
                                        validationDoc.Result.RFCIssuer = validationDoc.Result.RFCIssuer.ToUpper();
                                    }
                                    else
                                    {
                                        DSLCommon.CFD.Comprobante comprobante = repo.GetComprobanteCFD(guidSession, guidDocument);

                                        validationDoc.Result.DateIssue = comprobante.fecha.ToShortDateString();
                                        validationDoc.Result.Number = comprobante.folio;
                                        validationDoc.Result.Serial = comprobante.serie;
                                        validationDoc.Result.RFCIssuer = comprobante.Emisor != null ? comprobante.Emisor.rfc : "";
                                        validationDoc.Result.RFCIssuer = validationDoc.Result.RFCIssuer.ToUpper();
                                    }
                                    break;
                                }
                                // For retention documents the XML is read directly. Two attribute
                                // sets are handled: lower-case names when a "version" attribute
                                // exists, capitalized names when "Version" does. A root not named
                                // Comprobante leaves the fields unset.
                                if (validationDoc.Result.documentType == MetadataType.cfdiretenciones)
                                {
                                    XmlDocument xmlDoc = new XmlDocument();
                                    XmlNode comprobante = null;
                                    XmlNode emisor = null;
                                    var idigitalStorage = new DigitalStorage.DigitalStorage();
                                    xmlDoc.LoadXml(idigitalStorage.GetXMLDocument(guidSession, guid.ToString()));
                                    if (xmlDoc.SelectSingleNode("/*[local-name()='Comprobante']") != null)
                                    {
                                        comprobante = xmlDoc.SelectSingleNode("/*[local-name()='Comprobante']");
                                        emisor = xmlDoc.SelectSingleNode("/*[local-name()='Comprobante']/*[local-name()='Emisor']");
                                        if (comprobante.Attributes["version"] != null)
                                        {
                                            // DateTime.Parse uses the current culture; an
                                            // unparseable fecha throws FormatException, which the
                                            // outer catch handles. If the document has no Emisor
                                            // element, emisor is null and reading its attributes
                                            // throws.
                                            validationDoc.Result.DateIssue = comprobante.Attributes["fecha"] == null ? "" : DateTime.Parse(comprobante.Attributes["fecha"].Value).ToShortDateString();
                                            validationDoc.Result.Number = comprobante.Attributes["folio"] == null ? "" : comprobante.Attributes["folio"].Value;
                                            validationDoc.Result.Serial = comprobante.Attributes["serie"] == null ? "" : comprobante.Attributes["serie"].Value;
                                            validationDoc.Result.RFCIssuer = emisor.Attributes["rfc"] == null ? "" : emisor.Attributes["rfc"].Value.ToUpper();
                                        }
                                        else if (comprobante.Attributes["Version"] != null)
                                        {
                                            validationDoc.Result.DateIssue = comprobante.Attributes["Fecha"] == null ? "" : DateTime.Parse(comprobante.Attributes["Fecha"].Value).ToShortDateString();
                                            validationDoc.Result.Number = comprobante.Attributes["Folio"] == null ? "" : comprobante.Attributes["Folio"].Value;
                                            validationDoc.Result.Serial = comprobante.Attributes["Serie"] == null ? "" : comprobante.Attributes["Serie"].Value;
                                            validationDoc.Result.RFCIssuer = emisor.Attributes["Rfc"] == null ? "" : emisor.Attributes["Rfc"].Value.ToUpper();
                                        }
                                    }
                                }
                                break;
                            }
                            else
                            {
                                // A null deserialized result is replaced by an empty
                                // ValidationResult, so callers never receive a null Result from
                                // this branch.
                                validationDoc.Result = new Implement.Validation.ValidationResult();
                                break;
                            }
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return validationDoc;
        }

        /// <summary>
        /// Reports whether a validation result is linked to the document; any error makes the
        /// answer false.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public bool HasValidationDocument(string guidSession, string guidDocument)
        {
            bool hasDocument = false;
            try
            {
                ObSession obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                IDigitalStorage repo = new DigitalStorage.DigitalStorage();

                if (StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
                {
                    // The Lucene query only tests guidReference, so any indexed document that
                    // references this guid counts, whatever its type.
                    string query = "\"guidReference:" + guidDocument + "\"";
                    QueryViewerRows qvr = repo.SearchDocument(obSession.ControlTagSaci.GuidDSL, query);
                    if (qvr.rows.Count() > 0)
                    {
                        hasDocument = true;
                    }
                }else
                {
                    // The non-Lucene backend counts only associated documents whose type is
                    // ValidationResult.
                    if( (from x in repo.GetAssociatedDocuments(guidSession, guidDocument) where x.DocumentType == MetadataType.ValidationResult select x).Count() > 0)
                    {
                        hasDocument = true;
                    }
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);                
            }

            return hasDocument;
        }

        /// <summary>
        /// Exact, case-sensitive names choose between the two lists; any other name returns null.
        /// </summary>
        public Implement.InformationList getStatusMetadataInfo(string NameList)
        {
            if (NameList == "FoliosCFD")
            {
                return Implement.FoliosCFDList.getStatusMetadataInfo();
            }
            else if (NameList == "CSD")
            {
                return Implement.UpdateCSDList.getStatusMetadataInfo();
            }
            return null;
        }

        /// <summary>
        /// Runs the DownloadAndSave registered under NameList on a new thread, which defaults to a
        /// foreground thread, and returns at once. No try/catch here surrounds the thread's work.
        /// </summary>
        public void startDownloadList(string NameList)
        {
            System.Threading.Thread downloadThread = new System.Threading.Thread(new System.Threading.ThreadStart(Implement.Autodownload.autoDownloadProc[NameList].DownloadAndSave));
            downloadThread.Start();
        }

        /// <summary>
        ///  Método para bloquear Documentos de Certificados
        /// </summary>

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public void LockCertificate(string guidSession, string guidCertificate, bool lockDocument)
        {
            try
            {
                Guid guidCertificateGuid = DSLCommon.Utilities.GuidHandler.GetGuid(guidCertificate);
                ObSession obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                string strStorageType = StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);                
                if (strStorageType.Equals("Lucene"))
                {
                    DigitalStorage.Documents.DocumentCertificate document = new DigitalStorage.Documents.DocumentCertificate(obSession.ControlTagSaci.GuidDSL, guidCertificateGuid, obSession.ControlTagSaci.Rfc);
                    document.LockDocument(lockDocument);
                }
                else
                {
                    new StorageBaseEntities.DocumentCertificate(obSession.ControlTagSaci.GuidDSL, guidCertificateGuid, obSession.ControlTagSaci.Rfc).LockDocument(lockDocument);
                }

                
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }
                
        /// <summary>
        /// Queues a bulk load that marks the documents Generado, with validation enabled
        /// (notValidate false).
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string SetDocuments(string guidSession, string objectPath)
        {
            return SetDocuments(guidSession, objectPath, MetadataEstatus.Generado, false);
        }

        /// <summary>
        /// Same as SetDocuments, but the loaded documents are marked Emitido.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string SetDocumentsIssued(string guidSession, string objectPath)
        {
            return SetDocuments(guidSession, objectPath, MetadataEstatus.Emitido, false);
        }

        /// <summary>
        /// DEPRECATED. Usar SetDocumentsWithStatus.
        /// Método mantenido por compatibilidad a las aplicaciones que consumen SOAP.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string SetDocuments_web(string guidSession, string objectPath, int isIssued, MetadataChargingProcess metaData)
        {
            if (isIssued == 1)
            {
                return SetDocuments(guidSession, objectPath, MetadataEstatus.Emitido, false, metaData);
            }
            else
            {
                return SetDocuments(guidSession, objectPath, MetadataEstatus.Generado, false, metaData);
            }
        }

        /// <summary>
        /// An explicit interface implementation, reachable only through IStampService. Enum.Parse
        /// ignores case, so "emitido" works. An unknown name throws ArgumentException, with no try
        /// block here. Loads queued this way skip validation (notValidate true).
        /// </summary>
        string IStampService.SetDocumentsWithStatus(string guidSession, string objectPath, string metadataStatus)
        {
            MetadataEstatus status = (MetadataEstatus)Enum.Parse(typeof(MetadataEstatus), metadataStatus, true);
            return SetDocuments(guidSession, objectPath, status, true);
        }

        /// <summary>
        /// Checks the exclusive-load state for the company, packs the request into a dictionary,
        /// sends it to the queue and seeds the progress entry. Returns the queue guid, or an empty
        /// string if any step fails.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		private string SetDocuments(string guidSession, string objectPath, MetadataEstatus metadataStatus, bool notValidate, MetadataChargingProcess metaData = null)
		{
			string guidQueue = string.Empty;
			
		    // The queue is named after this method ("SetDocuments").
		    SaciBus.Implement.Msmq.Queue obQueue = new SaciBus.Implement.Msmq.Queue(System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                /* Control para proceso exclusivo */
                ObSession session = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                // canProcessExclusive is paired with setExclusiveProcess, which
                // SetDocuments_worker calls when it ends;
                // SetDocument_XML_SetMetadataChargingProcess wraps the same pair in try/finally.
                DSLCommon.semaphore.ProviderLock.canProcessExclusive(session.ControlTagSaci.GuidDSL, DSLCommon.semaphore.ProviderProcess.cfdLoad);

				// Keys and value types must match the direct casts in SetDocuments_worker: string
				// objectPath, serialized-session string, enum-name string, bool notValidate and
				// four strings. A changed type there throws InvalidCastException.
				Dictionary<string, object> parameters = new Dictionary<string, object>();
				parameters.Add("objectPath", objectPath);
				parameters.Add("obSession", Serializer.SerializeObject(session));
				parameters.Add("metadataStatus", metadataStatus.ToString());
				parameters.Add("notValidate", notValidate);
                if (metaData != null)
                {
                    parameters.Add("Observaciones", metaData.Observaciones);
                    parameters.Add("Referencia", metaData.Referencia);
                    parameters.Add("Proceso", metaData.Proceso);
                    parameters.Add("Responsable", metaData.Responsable);
                }
                else
                {
                    // Empty strings make sure the four optional keys always exist, because the
                    // worker reads them with the indexer, which throws when a key is missing.
                    parameters.Add("Observaciones", "");
                    parameters.Add("Referencia", "");
                    parameters.Add("Proceso", "");
                    parameters.Add("Responsable", "");
                }
				// The id returned by Send becomes the progress key. Progress starts at Working,
				// 0%, so GetProgressSetDocuments can find it before the worker runs.
				guidQueue = obQueue.Send(parameters).ToString();
                Utilities.ProgressProvider.GetInitializedQueueProgress(guidQueue);
                Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Inicia Proceso de Carga", 0);
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }


			return guidQueue;
		}

        /// <summary>
        /// Loads one document synchronously: validate, process, save, in that order. It returns the
        /// provider's results without the document payloads.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public Implement.Validation.ValidationDocument[] SetDocument_XML(string guidSession, UploadDocument document)
        {
            List<Implement.Validation.ValidationDocument> listDocument = new List<Implement.Validation.ValidationDocument>();
            try
            {
                ObSession obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                var provider = new Implement.FileUploadProvider(new List<UploadDocument>() { document }, obSession);

                // The arguments (false, 0) match the worker's values for a validated load that is
                // not issued.
                provider.ValidateDocuments(false,0);
                provider.ProcessDocuments(0);
                provider.SaveDocuments();

                listDocument = provider.ListDocuments;
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            // Document and ExtraDocument are cleared so that file content is not sent back. This
            // also runs after an error, when the list may still be empty.
            foreach (var validationDoc in listDocument)
            {
                validationDoc.ExtraDocument = null;
                validationDoc.Document = null;
            }

            return listDocument.ToArray();
         
        }

        /// <summary>
        /// Carga de Documento CFDI + MetadataChargingProcess sin Metadata
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public Implement.Validation.ValidationDocument[] SetDocument_XML_SetMetadataChargingProcess(string guidSession, UploadDocument document, MetadataChargingProcess metaData)
        {
            // Same synchronous flow as SetDocument_XML, with the charging-process metadata added
            // and the company's exclusive-load check around it.
            List<Implement.Validation.ValidationDocument> listDocument = new List<Implement.Validation.ValidationDocument>();
            try
            {
                ObSession obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());

                // This check sits outside the inner try, so if it throws, the finally that
                // releases the state does not run.
                DSLCommon.semaphore.ProviderLock.canProcessExclusive(obSession.ControlTagSaci.GuidDSL, DSLCommon.semaphore.ProviderProcess.cfdLoad);
                try
                {
                    var provider = new Implement.FileUploadProvider(new List<UploadDocument>() { document }, obSession);

                    provider.ValidateDocuments(false, 0);
                    // The metadata is attached after validation and before ProcessDocuments.
                    provider.setMetadataChargingProcess(metaData);
                    provider.ProcessDocuments(0);
                    provider.SaveDocuments();

                    listDocument = provider.ListDocuments;
                }
                finally
                {
                    // Runs on success and on failure of the provider steps.
                    DSLCommon.semaphore.ProviderLock.setExclusiveProcess(obSession.ControlTagSaci.GuidDSL, DSLCommon.semaphore.ProviderProcess.cfdLoad);
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            foreach (var validationDoc in listDocument)
            {
                validationDoc.ExtraDocument = null;
                validationDoc.Document = null;
            }
            Newtonsoft.Json.JsonConvert.SerializeObject(listDocument);
            return listDocument.ToArray();

        }
        
        /// <summary>
        /// Queue consumer for SetDocuments. It rebuilds the request from the dictionary, runs the
        /// provider, and moves progress through 0, 5, 40, 70 and 100. It returns the results as
        /// JSON.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string SetDocuments_worker(Dictionary<string, object> parameters)
        {
            // The "guid" key supplies the queue id that keys progress and the result log.
            string guidQueue = (string)parameters["guid"];
            List<Implement.Validation.ValidationDocument> listDocument = new List<Implement.Validation.ValidationDocument>();
            string strGuidDSL = "";
            try
            {    //Si no existe se está llamando por le API anterior por lo que tenemos que inicializarlo. (Por el momento solo uploadDocuments soporta el estado).
                // Loads queued by older callers may have no progress entry, so one is created
                // before the status update.
                if (Utilities.ProgressProvider.GetValue(guidQueue) == null)
                {
                    Utilities.ProgressProvider.GetInitializedQueueProgress(guidQueue);
                }
                Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Inicia Proceso de Carga", 0);
                // objectPath names a binary file holding the serialized List<UploadDocument>.
                List<UploadDocument> documentsObject = new DSLCommon.Utilities.FileUtils("", (string) parameters["objectPath"]).ReadBinaryFile<List<UploadDocument>>();
                string sessionSerialized = (string) parameters["obSession"];
                string estadoMetadata = (string) parameters["metadataStatus"];
                bool notValidate = (bool) parameters["notValidate"];

                // Opcionales
                MetadataChargingProcess metaData = new MetadataChargingProcess();
                metaData.Observaciones = (string)parameters["Observaciones"];
                metaData.Referencia =    (string) parameters["Referencia"];
                metaData.Proceso =       (string) parameters["Proceso"];
                metaData.Responsable =   (string) parameters["Responsable"];

                int isIssued = 0;
                // Parsing ignores case; only Emitido gives isIssued 1. For example "emitido" gives
                // 1 and "Generado" gives 0.
                if ((MetadataEstatus)Enum.Parse(typeof(MetadataEstatus), estadoMetadata, true) == MetadataEstatus.Emitido)
                {
                    isIssued = 1;
                }

                // Without a serialized session nothing is processed; progress is set to Failed and
                // the error is reported.
                if (!string.IsNullOrEmpty(sessionSerialized))
                {
                    ObSession session = Serializer.DeserializeObject<ObSession>(sessionSerialized);
                    strGuidDSL = session.ControlTagSaci.GuidDSL;
                    var provider = new Implement.FileUploadProvider(documentsObject, session,guidQueue);
                    provider.setMetadataChargingProcess(metaData);
                    Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Validando", 5);

                    MetadataEstatus metadataEstatus = (MetadataEstatus) Enum.Parse(typeof (MetadataEstatus), estadoMetadata, true);

                    provider.ValidateDocuments(notValidate, isIssued);

                    Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Generando Metadata", 40);
                    
                    provider.metadataStatus = metadataEstatus;
                    
                    DSLCommon.SQLStorage.Entities.FileUploadEntity fileUploadEnt;
                    // Every document is first registered as valid in FileUploadDictionary. The
                    // final loop reads these entries back and turns any whose isValid is false
                    // into a validation error.
                    foreach (Implement.Validation.ValidationDocument doc in provider.ListDocuments)
                    {
                        fileUploadEnt = new DSLCommon.SQLStorage.Entities.FileUploadEntity();
                        fileUploadEnt.guidDocument = doc.GuidDocument;
                        fileUploadEnt.isValid = true;
                        DSLCommon.SQLStorage.FileUploadDictionary.setFileUpload(doc.GuidDocument, fileUploadEnt);
                    }

                    // notValidate picks ProcessDocuments(isIssued) or the unvalidated path;
                    // ValidateDocuments above also received the flag.
                    if (!notValidate)
                    {
                        provider.ProcessDocuments(isIssued);
                    }
                    else
                    {
                        provider.ProcessDocumentsWithoutValidation();
                    }
                    Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Indexando",70);
                    provider.SaveDocuments();
                    listDocument = provider.ListDocuments;
                }
                else
                {
                    Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Failed, "No Existe una Sesión Activa para Procesar los Documentos", 100); 
                    DSLErrorHandler.HandleError(new Exception("No Existe una Sesión Activa para Procesar los Documentos"), System.Reflection.MethodBase.GetCurrentMethod().Name); 
                }
               
            }
            catch (Exception ex)
            {
                // On failure, progress records the exception message, and the exclusive state is
                // released for strGuidDSL. strGuidDSL is still "" if the session was never
                // deserialized.
                Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Failed, ex.Message, 100); 
				 DSLCommon.semaphore.ProviderLock.setExclusiveProcess(strGuidDSL, DSLCommon.semaphore.ProviderProcess.cfdLoad);
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            // For each result, payloads are cleared and the FileUploadDictionary entry is removed.
            // An entry marked invalid sets IsValid false and overwrites the last
            // ValidationItemResult with an Error item of code "0.0". If that array is empty, the
            // item is not stored, but IsValid is still false.
            foreach (var validationDoc in listDocument)
            {
                validationDoc.ExtraDocument = null;
                validationDoc.Document = null;
                DSLCommon.SQLStorage.Entities.FileUploadEntity fileUploadEnt = DSLCommon.SQLStorage.FileUploadDictionary.getFileUpload(validationDoc.GuidDocument);
                if (fileUploadEnt!=null)
                {
                    if (!fileUploadEnt.isValid)
                    {
                        Implement.Validation.ValidationItemResult validationItemResult = new Implement.Validation.ValidationItemResult();
                        validationItemResult.codeValidation = "0.0";
                        validationItemResult.descriptionValidation = fileUploadEnt.description;
                        validationItemResult.validationResult = Implement.Validation.TypeValidationResult.Error;
                        validationDoc.Result.IsValid = false;
                        if (validationDoc.Result.ValidationItemResult.Length>0)
                        {
                            validationDoc.Result.ValidationItemResult[validationDoc.Result.ValidationItemResult.Length - 1] = validationItemResult;
                        }
                    }
                }
                DSLCommon.SQLStorage.FileUploadDictionary.removeFileUpload(validationDoc.GuidDocument);
            }
            // Releases the company's exclusive load, matching the check made when the job was
            // queued. It also runs after the catch above.
            DSLCommon.semaphore.ProviderLock.setExclusiveProcess(strGuidDSL, DSLCommon.semaphore.ProviderProcess.cfdLoad);
            // This JSON list of ValidationDocument is the same shape SetDocuments_out deserializes
            // from a queue result body.
            string json =  Newtonsoft.Json.JsonConvert.SerializeObject(listDocument); 
            DSLErrorHandler.WriteAppLog("Paso 1 Resultado Cola : " + guidQueue + " Body: " + json, System.Reflection.MethodBase.GetCurrentMethod().Name);

            Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Finished, "Carga Completa", 100);
            return json;
        }
       
        /// <summary>
        /// Reads the queue's result message for guid, logs it and deserializes its body. There is
        /// no try block, so queue or JSON errors reach the caller.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
		public List<Implement.Validation.ValidationDocument> SetDocuments_out(string guid)
		{
			SaciBus.Implement.Msmq.Queue obQueue = new SaciBus.Implement.Msmq.Queue(System.Reflection.MethodBase.GetCurrentMethod().Name);
            SaciBus.Result obResult = obQueue.GetResultMessage(guid);
            DSLErrorHandler.WriteAppLog("Paso 2 Resultado Cola : " + guid + " Body: " + obResult.body, System.Reflection.MethodBase.GetCurrentMethod().Name);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Implement.Validation.ValidationDocument>>(obResult.body);
           
		}

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public List<Implement.Validation.ValidationDocument> SetDocumentsMetadataStreaming_out(string guid)
        {
            SaciBus.Implement.Msmq.Queue obQueue = new SaciBus.Implement.Msmq.Queue(System.Reflection.MethodBase.GetCurrentMethod().Name);
            return new List<Implement.Validation.ValidationDocument>();
        }

        /// <summary>
        /// Returns the load's progress and counts each poll in NumberOfRequests. An unknown or
        /// finished guid is reported through HandleError.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public Utilities.QueueProgress GetProgressSetDocuments(string guidSession, string guidQueue)
        {
            Utilities.QueueProgress queueProgress = new Utilities.QueueProgress();
            try
            {
                queueProgress = Utilities.ProgressProvider.GetValue(guidQueue);
                if (queueProgress == null)
                {
                    DSLErrorHandler.HandleError(new Exception("Ocurrió un Problema, el Proceso ha Terminado o no Existe."), System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    // The limit check keeps the +1 from overflowing: at 2147483646 the count
                    // becomes 2147483647, and the next poll takes the else branch.
                    if (queueProgress.NumberOfRequests < int.MaxValue)
                    {
                        Utilities.ProgressProvider.UpdateNumberOfRequests(guidQueue,queueProgress.NumberOfRequests + 1);  
                    }else
                    {
                        // Removes the entry from the static cache and raises error 12205; the
                        // catch below handles it.
                        cache.Remove(guidQueue);
                        throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12205").SaciMessage, "12205");  
                    }
                }

            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return queueProgress;
        }

        /// <summary>
        /// Builds a query from three quoted terms: issuer RFC, a date range and type cfdi. The
        /// dates are parsed with the current culture, and the range is compared as Ticks counts.
        /// </summary>
        List<MetadataField> IStampService.GetDocFieldsUniqueInPeriod(string guidSession, string[] fieldList, string rfc,
            string fromDate, string toDate)
        {
            IDigitalStorage repo = new DigitalStorage.DigitalStorage();
            DateTime from = DateTime.Parse(fromDate);
            DateTime to = DateTime.Parse(toDate);
            string rfcQuery = string.Format("\"emisor rfc:{0}\"", rfc);
            string fechaQuery = string.Format("\"fecha:[{0} TO {1}]\"", from.Ticks, to.Ticks);
            string typeQuery = "\"type:cfdi\"";
            string query = string.Format("{0} {1} {2}", rfcQuery, fechaQuery, typeQuery);
            return repo.GetDocFieldsUniqueInPeriod(guidSession, fieldList, query);
        }

        List<string> IStampService.GetDocFieldsInPeriod(string guidSession, string fieldName, string rfc, string fromDate, string toDate,
            int fromDoc, int toDoc)
        {
            IDigitalStorage repo = new DigitalStorage.DigitalStorage();
            DateTime from = DateTime.Parse(fromDate);
            DateTime to = DateTime.Parse(toDate);
            string rfcQuery = string.Format("\"emisor rfc:{0}\"", rfc);
            string fechaQuery = string.Format("\"fecha:[{0} TO {1}]\"", from.Ticks, to.Ticks);
            string typeQuery = "\"type:cfdi\"";
            string query = string.Format("{0} {1} {2}", rfcQuery, fechaQuery, typeQuery);
            return repo.GetDocFieldsInPeriod(guidSession, fieldName, query, fromDoc, toDoc);
        }

        /// <summary>
        /// Looks up the given uuids and returns the first column of each row returned, so only
        /// uuids found in storage appear, in the order the repository returns them.
        /// </summary>
        List<string> IStampService.DocumentsExist(string guidSession, List<string> uuidList)
        {
            IDigitalStorage repo = new DigitalStorage.DigitalStorage();
            var rows = repo.GetDocumentFieldValues(guidSession, "uuid", uuidList, null);

            List<string> foundUUID = new List<string>();
            foreach (List < string> row in rows)
            {
                foundUUID.Add(row[0]);
            }
            return foundUUID;
        }

        /// <summary>
        /// Copies the uploaded stream to a temp file in 4096-byte chunks and reads it back as an
        /// UploadDocumentMetadataStreaming. The object is serialized into the "uploadDoc" key and
        /// queued, and the queue guid is returned. The temp file is deleted on every path.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string SetDocumentsMetadataStreaming(Stream stream)
        {

            string guidQueue = string.Empty;

            SaciBus.Implement.Msmq.Queue obQueue = new SaciBus.Implement.Msmq.Queue(System.Reflection.MethodBase.GetCurrentMethod().Name);
            try
            {
                // writing data on local file 
                var file = Path.GetTempFileName();
                var outputFilePath = Path.Combine(Environment.CurrentDirectory, file);
                // FileMode.Create truncates the placeholder file created by GetTempFileName.
                var outputStream = File.Open(outputFilePath, FileMode.Create, FileAccess.Write);
                try
                {
                    byte[] buffer = new byte[4096];
                    int chunk = 0;
                    while ((chunk = stream.Read(buffer, 0, 4096)) > 0)
                    {
                        Console.Write(".");
                        outputStream.Write(buffer, 0, chunk);
                    }
                    // The output is closed before the file is read back so all written bytes are
                    // flushed. The second Close in finally has no further effect.
                    outputStream.Close();
                    stream.Close();

                    UploadDocumentMetadataStreaming documentsObject = new DSLCommon.Utilities.FileUtils("", outputFilePath).ReadBinaryFile<UploadDocumentMetadataStreaming>();

                    Dictionary<string, object> parameters = new Dictionary<string, object>();

                    string serializedDocumentStreaming = Serializer.SerializeObject(documentsObject);
                    parameters.Add("uploadDoc", serializedDocumentStreaming);

                    // The whole request, including the session guid, travels inside "uploadDoc";
                    // the worker authorizes from it.
                    guidQueue = obQueue.Send(parameters).ToString();
                    Utilities.ProgressProvider.GetInitializedQueueProgress(guidQueue);
                    Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Inicia Proceso de Carga", 0);
                }
                finally
                {
                    outputStream.Close();
                    File.Delete(outputFilePath);
                }
            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        	return guidQueue;
        }
        
        /// <summary>
        /// Método mantenido por compatibilidad a las aplicaciones que consumen SOAP.
        /// </summary>
        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public string SetDocumentsMetadataStreaming_worker(Dictionary<string, object> parameters)
        {
            string guidQueue = (string) parameters["guid"];
            List<Implement.Validation.ValidationDocument> listDocument = new List<Implement.Validation.ValidationDocument>();
            
			try
			{    //Si no existe se está llamando por le API anterior por lo que tenemos que inicializarlo. (Por el momento solo uploadDocuments soporta el estado).
			    if (Utilities.ProgressProvider.GetValue(guidQueue) == null)
			    {
			        Utilities.ProgressProvider.GetInitializedQueueProgress(guidQueue);
			    }
                Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Inicia Proceso de Carga", 0);

                // Reading through getValueIfExistDictionary gives null instead of an exception
                // when "uploadDoc" is absent.
                UploadDocumentMetadataStreaming uploadDocumentMetadataStreaming = Serializer.DeserializeObject<UploadDocumentMetadataStreaming>((string)getValueIfExistDictionary(parameters, "uploadDoc")) ;
             
                List<UploadDocumentMetadata> documentsObject = uploadDocumentMetadataStreaming.uploadDocuments;
                
                
                if (!string.IsNullOrEmpty(uploadDocumentMetadataStreaming.guidSession))
                {
                    // The session is loaded and authorized here, in the worker, against this
                    // method's own Feature attribute.
                    ObSession obSession = SessionLoad(uploadDocumentMetadataStreaming.guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                    var provider = new Implement.FileUploadProvider(documentsObject, obSession,guidQueue);
                    Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Validando", 5);
                    
                    bool notValidate = uploadDocumentMetadataStreaming.notValidate;
                    MetadataEstatus metadataEstatus = uploadDocumentMetadataStreaming.metadataStatus;

                    int isIssued = 0;

                    // Only Emitido gives isIssued 1, the same as in SetDocuments_worker.
                    if (uploadDocumentMetadataStreaming.metadataStatus == MetadataEstatus.Emitido)
                    { isIssued = 1; }
                    
                    provider.ValidateDocumentsMetadata(notValidate, isIssued);
                   
                    Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Generando Metadata", 40);
                    
                    provider.metadataStatus = metadataEstatus;
                    
           
                    
                    provider.ProcessDocumentsMetadata();

                    Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Working, "Indexando", 70);

                    provider.SaveDocuments();
                    listDocument = provider.ListDocuments;
                }
                else
                {
                    Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Failed, "No Existe una Sesión Activa para Procesar los Documentos", 100);
                    DSLErrorHandler.HandleError(new Exception("No Existe una Sesión Activa para Procesar los Documentos"), System.Reflection.MethodBase.GetCurrentMethod().Name); 
                }
			   
			}
			catch (Exception ex)
            {
                Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Failed, ex.Message, 100);
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            // Only the payloads are cleared here; unlike SetDocuments_worker, no
            // FileUploadDictionary entries are read or removed.
            foreach (var validationDoc in listDocument)
            {
                validationDoc.ExtraDocument = null;
                validationDoc.Document = null;
            }
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(listDocument);

            Utilities.ProgressProvider.UpdateStatus(guidQueue, Utilities.StatusQueue.Finished, "Carga Completa", 100);
            return json;
        }

        /// <summary>
        /// The password is Base64-decoded with Encoding.Default, as in Issue. Invalid Base64 throws
        /// before any error handling.
        /// </summary>
        public bool ValidateCertificatePassword(string guidSession, string guidCertificate, string password, string rfc)
        {
            byte[] bytes = Convert.FromBase64String(password);
            password = System.Text.Encoding.Default.GetString(bytes);
            return ValidateCertificatePasswordBase(guidSession, guidCertificate, password, rfc);
        }

        [Feature("E6364B6C-56C2-4B24-8E62-74885E9F4550")]
        public bool ValidateCertificatePasswordBase(string guidSession, string guidCertificate, string password, string rfc)
        {
            bool isValid = false;
            try
            {
                Guid guidCertificateGuid = DSLCommon.Utilities.GuidHandler.GetGuid(guidCertificate);
                ObSession obSession = SessionLoad(guidSession, System.Reflection.MethodBase.GetCurrentMethod());
                DigitalStorage.DigitalStorage idigitalStorage = new DigitalStorage.DigitalStorage();

                string strStorageType = StorageTypeList.getActualStorageName(obSession.ControlTagSaci.GuidDSL, STR_COMPANY, false);

                if (strStorageType.Equals("Lucene"))
                {
                    // An empty rfc falls back to the session's RFC. A null rfc is not equal to
                    // string.Empty, so null is passed through unchanged.
                    DigitalStorage.Documents.DocumentCertificate document = new DigitalStorage.Documents.DocumentCertificate(obSession.ControlTagSaci.GuidDSL, guidCertificateGuid, rfc != string.Empty ? rfc : obSession.ControlTagSaci.Rfc);
                    document.GetDocument();

                    if (!document.ValidateDocument(password).HasError)
                    {
                        isValid = true;
                    }
                }
                else
                {
                    // The non-Lucene backend loads the full certificate first and hands it to the
                    // validating document.
                    Certificado certificate = idigitalStorage.getCertificateComplete(guidSession,guidCertificate);
                    if (!new StorageBaseEntities.DocumentCertificate(obSession.ControlTagSaci.GuidDSL, guidCertificateGuid, rfc != string.Empty ? rfc : obSession.ControlTagSaci.Rfc,certificate).ValidateDocument(password).HasError)
                    {
                        isValid = true;
                    }
                }

            }
            catch (Exception ex)
            {
                DSLErrorHandler.HandleError(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return isValid;
        }

        /// <summary>
        /// Metodo para Validacion de comprobante que se recepciona , valida CFDI o CFD
        /// </summary>
        public Implement.Validation.ValidationResult ValidateReceptionComprobante(string XmlComprobanteBase64, string RFC)
        {
            // The flags (notValidate false, isIssued 0) mean a received document with full
            // validation.
            return Implement.Validation.ValidateReception.Validate(XmlComprobanteBase64, RFC, false, 0);
        }

        /// <summary>
        /// Metodo para Validacion de comprobante Emitido , valida CFDI o CFD
        /// </summary>
        public Implement.Validation.ValidationResult ValidateReceptionComprobanteIssued(string XmlComprobanteBase64, string RFC)
        {
            // Full validation, with isIssued 1 marking the comprobante as issued.
            return Implement.Validation.ValidateReception.Validate(XmlComprobanteBase64, RFC, false, 1);
        }

        /// <summary>
        /// Metodo para Validacion de comprobante que se recepciona , Valida solo CFDI
        /// </summary>
        public Implement.Validation.ValidationResult ValidateReceptionComprobanteWithoutValidation(string XmlComprobanteBase64, string RFC)
        {
            // notValidate true with isIssued 0 selects the reduced validation.
            return Implement.Validation.ValidateReception.Validate(XmlComprobanteBase64, RFC, true, 0);
        }

        /// <summary>
        /// Loads the caller's ObSession through _sessionService, then authorizes the session for
        /// the Feature guid read from currentMethod's attributes. Each caller passes
        /// GetCurrentMethod from its own body, so Issue is checked against IssueBase's Feature. Any
        /// failure, including an unparseable feature guid, becomes ExceptionDSL "12401" with the
        /// inner message.
        /// </summary>
        private ObSession SessionLoad(string guidSession, System.Reflection.MethodBase currentMethod)
        {
            ObSession obSession = new ObSession();
            try
            {
                obSession = new DSLCommon.Utilities.SessionHandler().GetSession(_sessionService.GetValueObSession(new Session { guid = guidSession }, "ObSession"));
                string guid = SaciEntities.Security.GuidFeatureAttribute.Get(currentMethod.GetCustomAttributes(typeof(FeatureAttribute), true));
                SaciReferences.SecurityService.SecurityServicesClient servicio = new SaciReferences.SecurityService.SecurityServicesClient();
                servicio.Authorize(guidSession, new Guid(guid));
            }
            catch (Exception ex)
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12401").SaciMessage + " : " + ex.Message
                      , "12401", new Exception("12401 : " + ex.Message));
            }
            return obSession ;
        }
        /// <summary>
        /// Static cache manager shared by every instance, taken from configuration under the name
        /// "CacheManager" when the type is first used. Here only GetProgressSetDocuments uses it.
        /// </summary>
        public static Microsoft.Practices.EnterpriseLibrary.Caching.ICacheManager cache = Microsoft.Practices.EnterpriseLibrary.Caching.CacheFactory.GetCacheManager("CacheManager");
    }

}
