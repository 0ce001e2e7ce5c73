/*
 * Adds or replaces one attribute on a stored CFDI document. addAttribute loads the document's XML
 * from the storage backend set for the session's company, appends the attribute to the first node
 * matching Xpath, and writes the XML back. The backend is chosen by comparing the storage name
 * with Lucene, and the storage object is kept in cfdi and called dynamically, so getDocument must
 * run before saveDocument. Errors are not thrown; their message goes to the Exception property.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using SaciEntities.Sessions.Etc;
using DigitalStorage.Documents;
using DigitalStorage;

namespace CFDStamp.Utilities
{
    public class updateXML
    {
        string xpath;
        string attributeValue;
        string attributeName;
        string exception;
        Guid docGUID;
        const string STR_COMPANY = "company";
        const string STR_SESSION = "session";
        /// <summary>
        /// The resolver is null, so loading does not fetch external resources.
        /// </summary>
        XmlDocument comprobanteCFDI = new XmlDocument { XmlResolver = null };

        /// <summary>
        /// Holds whichever storage type getDocument created. Calls go through dynamic and resolve
        /// at run time.
        /// </summary>
        object cfdi = null;
        ObSession session;

        public string AttributeValue
        {
            get { return attributeValue; }
            set { attributeValue = value; }
        }

        public string AttributeName
        {
            get { return attributeName; }
            set { attributeName = value; }
        }

        public Guid DocGUID
        {
            get { return docGUID; }
            set { docGUID = value; }
        }

        public ObSession Session
        {
            get { return session; }
            set { session = value; }
        }

        public string Xpath
        {
            get { return xpath; }
            set { xpath = value; }
        }

        public string Exception
        {
            get { return exception; }
            set { exception = value; }
        }

        public XmlDocument ComprobanteCFDI
        {
            get { return comprobanteCFDI; }
            set { comprobanteCFDI = value; }
        }

        public updateXML(string xpath, string attributeValue, string attributeName, Guid docguid, ObSession session)
        {
            Xpath = xpath;
            AttributeValue = attributeValue;
            AttributeName = attributeName;
            DocGUID = docguid;
            Session = session;
        }

        void getDocument()
        {
            try
            {
                if (StorageTypeList.getActualStorageName(session.ControlTagSaci.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
                {
                    cfdi = new DocumentComprobante(session.ControlTagSaci.GuidDSL, DocGUID);
                    string xml = ((dynamic)cfdi).GetDocument();
                    // An empty result leaves ComprobanteCFDI empty, which makes addAttribute
                    // return false.
                    if (xml != "")
                    {
                        ComprobanteCFDI.LoadXml(xml);
                    }
                }
                else
                {
                    // The non-Lucene store also takes the session GUID as text.
                    cfdi = new StorageBaseEntities.DocumentComprobante(session.ControlTagSaci.GuidDSL, DocGUID, session.Guid.ToString(), "");
                    string xmlCFDI = ((dynamic)cfdi).GetDocument();
                    if (xmlCFDI != "")
                    {
                        ComprobanteCFDI.LoadXml(xmlCFDI);
                    }
                }
            }
            catch (Exception ex)
            {
                Exception = ex.Message;
            }
        }

        public bool addAttribute()
        {
            getDocument();
            // Empty when loading failed or returned nothing.
            if (ComprobanteCFDI.InnerXml != "")
            {
                try
                {
                    XmlAttribute atributo = ComprobanteCFDI.CreateAttribute(AttributeName);
                    atributo.Value = AttributeValue;
                    XmlNode node = ComprobanteCFDI.SelectSingleNode(Xpath);
                    if (node != null)
                    {
                        // XmlAttributeCollection.Append first removes any attribute with the same
                        // name, so an existing value is replaced.
                        node.Attributes.Append(atributo);
                        // Returns true once the attribute is appended. A save failure shows only
                        // in Exception.
                        saveDocument();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Exception = ex.Message;
                    return false;
                }
            }
            // Also reached when Xpath matches no node, in which case Exception is not set.
            return false;
        }

        int saveDocument()
        {
            try
            {
                // The storage name is queried again and must match the one getDocument used. The
                // Lucene object takes SetDocument and the other takes SetDocumentToMetadata, and a
                // mismatch fails at run time into the catch.
                if (StorageTypeList.getActualStorageName(session.ControlTagSaci.GuidDSL, STR_COMPANY, false).Equals("Lucene"))
                {
                    ((dynamic)cfdi).SetDocument(ComprobanteCFDI.InnerXml);
                }
                else
                {
                    ((dynamic)cfdi).SetDocumentToMetadata(ComprobanteCFDI.InnerXml);
                }
                ((dynamic)cfdi).SetMetadata();
            }
            catch (Exception newe)
            {
                // Returns 0 on failure with the message kept, and 1 on success.
                Exception = newe.Message;
                return 0;
            }
            return 1;
        }
    }

}
