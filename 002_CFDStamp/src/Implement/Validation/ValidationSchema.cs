/*
 * Validates a comprobante's XML against SAT XSD files kept at a configured path. The constructor
 * decodes the bytes as UTF-8 into docFixed and adds the expected namespace to a Comprobante
 * element that has none. It then streams the corrected text through a schema-validating XmlReader.
 * Schemas come from the document's schemaLocation values matched to local files, or otherwise from
 * a fixed file chosen by version. Every problem found, whether a missing namespace or an XSD
 * warning or error, is appended to messageResult and sets isErrorWarning, which callers read after
 * construction.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace CFDStamp.Implement.Validation
{
    public class ValidationSchema
    {
        /// <summary>
        /// Stays null until the first message and is created whenever isErrorWarning becomes true.
        /// </summary>
        public List<ValidationMessageResult> messageResult;
        public bool isErrorWarning = false;
        System.IO.MemoryStream stream;
        /// <summary>
        /// Working copy edited in place: namespace insertion, Addenda removal and attribute
        /// trimming all change it, and later steps read the edited state.
        /// </summary>
        XmlDocument docFixed = new XmlDocument();
        private string version;
        private string docType = "";

        public ValidationSchema(byte[] byteComprobante, string versionComprobante, string documentType)
        {
            stream = new System.IO.MemoryStream(byteComprobante);
            version = versionComprobante;
            docType = documentType;
            //Se agrega el namespace correspondiente al xml que lo requiera, ya que si el namespace es obligatorio pero se omite, no es valido con el XSD
            docFixed.LoadXml(getXMLstring());
            // Must run after docFixed is loaded and before validation, because setXSDValidation
            // and getXMLFixed both read docFixed as fixed here.
            validateNamespacesAndFix();
            this.ValidateSchemaXSD();
        }

        private void ValidateSchemaXSD()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
            // With a handler attached, schema errors and the requested warnings are reported to
            // ValidationCallBack instead of being thrown.
            settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ValidationCallBack);

            stream.Seek(0, System.IO.SeekOrigin.Begin);

            if (stream != null)
            {

                this.setXSDValidation(settings);
                // The validated text is getXMLFixed's output, not the raw bytes, and reading to
                // the end is what drives validation. Text that is not well-formed still throws
                // XmlException out of the constructor.
                XmlReader reader = XmlReader.Create(new System.IO.StringReader(this.getXMLFixed()), settings);
                while (reader.Read()) ;
            }
        }
        private void setXSDValidation(XmlReaderSettings settings)
        {
            SaciReferences.ConfigurationServices.ConfigurationClient lConfigurationClient = new SaciReferences.ConfigurationServices.ConfigurationClient();
            // PathXSD is prefixed directly to file names, so it must end with a separator.
            string lPathXSD = lConfigurationClient.GetValue("DigitalStorage", "AppSettings", "PathXSD");

            bool lHaveNamespace = false;
            XmlNodeList attrSchemaLocation = null;
            // Matches schemaLocation attributes on any element and in any namespace, so schemas
            // named for nested elements are loaded too.
            attrSchemaLocation = this.docFixed.SelectNodes("//@*[local-name()='schemaLocation']");
            if (attrSchemaLocation != null && attrSchemaLocation.Count > 0)
            {
                //Se le incluye una o mas direcciones de schemaLocation
                foreach (XmlNode node in attrSchemaLocation)
                {
                    if (node != null)
                    {
                        // Line breaks and tabs become spaces so that one split separates namespace
                        // and location tokens. Empty tokens from repeated spaces never end in
                        // ".xsd" and are skipped.
                        string attrValue = node.Value.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
                        foreach (string str in attrValue.Split(' '))
                        {
                            if (str.EndsWith(".xsd"))
                            {
                                // Any ".xsd" token turns off the version fallback below, even when
                                // its local file is absent.
                                lHaveNamespace = true;
                                // The greedy pattern removes everything up to the last slash; for
                                // example "a/b/cfdv40.xsd" becomes "cfdv40.xsd", which is then
                                // looked up under PathXSD.
                                string lxsd = lPathXSD + System.Text.RegularExpressions.Regex.Replace(str, "(.*/)", "");
                                //El schemaLocation del CFD, se agrega automáticamente
                                if (System.IO.File.Exists(lxsd))
                                {
                                    XmlDocument lXmlDoc = new XmlDocument();
                                    lXmlDoc.Load(lxsd);
                                    // The target namespace is read from the first element named
                                    // exactly "xs:schema" in the local file.
                                    string lNamespace = lXmlDoc.GetElementsByTagName("xs:schema")[0].Attributes["targetNamespace"].Value;
                                    // A namespace that was already added keeps its first schema,
                                    // so a repeated location is not added twice.
                                    if (!settings.Schemas.Contains(lNamespace))
                                    {
                                        settings.Schemas.Add(lNamespace, lxsd);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (!lHaveNamespace)
            {
                // Any other version gets no fallback schema.
                switch (this.version)
                {
                    case "4.0":
                        // Version strings must match exactly; for example "4.0" maps to cfdv40.xsd
                        // under the CFD 4 namespace.
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/4", lPathXSD + "cfdv40.xsd");
                        break;
                    case "3.3":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/3", lPathXSD + "cfdv33.xsd");
                        break;
                    case "3.0":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/3", lPathXSD + "cfdv3.xsd");
                        break;
                    case "3.2":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/3", lPathXSD + "cfdv32.xsd");
                        break;
                    case "2.0":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/2", lPathXSD + "cfdv2.xsd");
                        break;
                    case "2.2":
                        settings.Schemas.Add("http://www.sat.gob.mx/cfd/2", lPathXSD + "cfdv22.xsd");
                        break;
                }
            }
        }

        public string getXMLstring()
        {
            if (stream != null)
            {
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                // Decoded as UTF-8 unless a byte order mark at the start selects another encoding,
                // since this StreamReader constructor still detects marks.
                return new System.IO.StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd();
            }
            return null;
        }
		/// <summary>
		/// Parses the text, trims the attributes through the XmlDocument overload and returns the
		/// result serialized again.
		/// </summary>
		public static String fixCFDEnums(String xmlString)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlString);
			return fixCFDEnums(doc).OuterXml;
		}
		/// <summary>
		/// Trims surrounding white space from the impuesto attributes of Traslado and Retencion
		/// under Comprobante/Impuestos, and from tipoDeComprobante on the root Comprobante.
		/// Elements are matched by local name and attributes by exact name; for example " IVA "
		/// becomes "IVA". The document is changed in place and returned.
		/// </summary>
		public static XmlDocument fixCFDEnums(XmlDocument xmlDocument)
		{
			//Caso especial que no es manejado por XPath. ver https://github.com/mono/mono/blob/master/mcs/class/System.XML/System.Xml.XPath/XPathConvert.cs#L46-53
			foreach (XmlNode itemImp in xmlDocument.SelectNodes("/*[local-name()='Comprobante']/*[local-name()='Impuestos']/*[local-name()='Traslados']/*[local-name()='Traslado']/@impuesto"))
			{
				itemImp.Value = itemImp.Value.Trim();
			}
			foreach (XmlNode itemImp in xmlDocument.SelectNodes("/*[local-name()='Comprobante']/*[local-name()='Impuestos']/*[local-name()='Retenciones']/*[local-name()='Retencion']/@impuesto"))
			{
				itemImp.Value = itemImp.Value.Trim();
			}
			foreach (XmlNode itemImp in xmlDocument.SelectNodes("/*[local-name()='Comprobante']/@tipoDeComprobante"))//CFDi40
			{
				itemImp.Value = itemImp.Value.Trim();
			}
			return xmlDocument;
		}
		public String getXMLFixed()
        {
            // Addenda elements are found in any namespace.
            XmlNodeList lAddendaList = docFixed.GetElementsByTagName("Addenda", "*");

            //Este es necesario para cuando se parsean datos que contienen una addenda, para que ignore esta y no de error.
            if (lAddendaList != null && lAddendaList.Count > 0)
            {
                // Only the first Addenda is removed per call, and the removal persists in
                // docFixed, so each further call removes one more when several exist.
                lAddendaList[0].ParentNode.RemoveChild(lAddendaList[0]);
            }
            docFixed = fixCFDEnums(docFixed);
            return docFixed.OuterXml;
        }

        public bool validateNamespacesAndFix()
        {
            bool isFix = false;

            // Only these six versions get a namespace fix; any other version passes through
            // unchanged.
            switch (this.version)
            {
                case "4.0":
                    if (this.validateNamespaceElementFix("Comprobante", "http://www.sat.gob.mx/cfd/4"))
                    {
                        // Reloading from text is needed because an element's namespace is fixed
                        // when the element is created. Adding an xmlns attribute alone does not
                        // move existing nodes into the namespace, but reparsing does.
                        this.docFixed.LoadXml(this.getXMLFixed());
                        if (this.messageResult == null)
                        {
                            this.messageResult = new List<ValidationMessageResult>();
                        }
                        // The missing namespace is recorded as an error even though the fixed
                        // document is then validated normally.
                        this.messageResult.Add(new ValidationMessageResult(TypeValidationResult.Error, "No se encontró el namespace del nodo Comprobante"));//Esto con el fin no afecte la validación de estructura XML
                        this.isErrorWarning = true;
                        isFix = true;
                    }
                    break;

                case "3.3":
                case "3.0":
                case "3.2":
                    if (this.validateNamespaceElementFix("Comprobante", "http://www.sat.gob.mx/cfd/3"))
                    {
                        this.docFixed.LoadXml(this.getXMLFixed());
                        if (this.messageResult == null)
                        {
                            this.messageResult = new List<ValidationMessageResult>();
                        }
                        this.messageResult.Add(new ValidationMessageResult(TypeValidationResult.Error, "No se encontró el namespace del nodo Comprobante"));//Esto con el fin no afecte la validación de estructura XML
                        this.isErrorWarning = true;
                        isFix = true;
                    }
                    break;

                case "2.0":
                case "2.2":
                    // A 2.x document of type Retenciones keeps its namespace as it is.
                    if (!this.docType.Equals("Retenciones"))
                    {
                        if (this.validateNamespaceElementFix("Comprobante", "http://www.sat.gob.mx/cfd/2"))
                        {
                            this.docFixed.LoadXml(this.getXMLFixed());
                            if (this.messageResult == null)
                            {
                                this.messageResult = new List<ValidationMessageResult>();
                            }
                            this.messageResult.Add(new ValidationMessageResult(TypeValidationResult.Error, "No se encontró el namespace del nodo Comprobante"));//Esto con el fin no afecte la validación de estructura XML
                            this.isErrorWarning = true;
                            isFix = true;
                        }
                    }
                    break;
            };

            // The constructor ignores this value; callers read isErrorWarning and messageResult
            // instead.
            return isFix;
        }

        private bool validateNamespaceElementFix(string elementName, string setNamespace)
        {
            XmlNodeList lComprobanteList;
            XmlAttribute attr;
            XmlElement xe;
            string prefix;
            
            // Finds elements by local name in any namespace, and only the first one is examined.
            lComprobanteList = this.docFixed.GetElementsByTagName(elementName, "*");
            // Indexing an empty list returns null, so with no element of that name nothing is
            // fixed.
            xe = (XmlElement)lComprobanteList[0];
            prefix = xe?.Prefix;
            if (xe != null && xe.NamespaceURI == "")
            {
                // An empty prefix yields a default "xmlns" attribute, while a prefix "p" yields
                // "xmlns:p".
                attr = this.docFixed.CreateAttribute("xmlns" + ((!string.IsNullOrEmpty(prefix)) ? ":" : "") + prefix);
                attr.Value = setNamespace;
                // The new declaration is placed ahead of the existing attributes.
                lComprobanteList[0].Attributes.InsertBefore(attr, lComprobanteList[0].Attributes[0]);
                return true;
            }
            return false;
        }

        public static String getXMLStringByBytes(byte[] byteComprobante)
        {
            // Same decoding as getXMLstring, for callers that have the bytes but no
            // ValidationSchema instance.
            System.IO.MemoryStream stream = new System.IO.MemoryStream(byteComprobante);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            return new System.IO.StreamReader(stream, System.Text.Encoding.UTF8).ReadToEnd();
        }

        private void ValidationCallBack(object sender, System.Xml.Schema.ValidationEventArgs args)
        {
            // The skip happens before isErrorWarning is set, so these messages leave the result
            // flags untouched.
            if (args.Message.Contains("TimbreFiscalDigital"))//Se omitirán los mensajes de error relacionados con TimbreFiscalDigital
            {
                return;
            }
            this.isErrorWarning = true;
            TypeValidationResult lTypeResult;
            if (args.Severity == System.Xml.Schema.XmlSeverityType.Warning)
            {
                lTypeResult = TypeValidationResult.Error;//No reportar como warnings, ya que el SAT los reportara como errores.
            }
            else
            {
                lTypeResult = TypeValidationResult.Error;
            }
            if (this.messageResult == null)
            {
                this.messageResult = new List<ValidationMessageResult>();
            }
            // Messages are kept in the order the reader raises them.
            this.messageResult.Add(new ValidationMessageResult(lTypeResult, args.Message));
        }
    }
}
