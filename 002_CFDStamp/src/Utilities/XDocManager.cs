using System;
using System.Linq;
using System.Xml.Linq;
using SaciLog;

namespace CFDStamp.Utilities
{
    public class XDocManager
    {
        /// <summary>
        /// Removes the named prefix declarations from the single element with that local name. On
        /// any failure, including a missing or duplicated element, the input comes back unchanged
        /// and the error is logged.
        /// </summary>
        public string RemoveNameSapacesByName(string document, string nodeName, string[] nameSapaces)
        {
            string documentWIthoutNameSpace = document;
            try
            {
                var xDoc = XDocument.Parse(document);
                var searchNode = xDoc.Descendants().SingleOrDefault(p => p.Name.LocalName == nodeName);
                foreach (var nameSpace in nameSapaces)
                {
                    searchNode.Attributes().Where(x => x.IsNamespaceDeclaration && x.Name.LocalName.Equals(nameSpace)).Remove();
                }
                // XDocument.ToString omits the declaration, so it is added back in front of the
                // text.
                if (xDoc.Declaration != null && !string.IsNullOrWhiteSpace(xDoc.Declaration.ToString()))
                {
                    documentWIthoutNameSpace = xDoc.Declaration.ToString() + xDoc.ToString();
                }
                else
                {
                    documentWIthoutNameSpace = xDoc.ToString();
                }
            }
            catch (Exception ex)
            {
                manageExeption(ex);
            }
            return documentWIthoutNameSpace;
        }

        private void manageExeption(Exception ex)
        {
          Logger.Write(ex.Message);  
        }

    }
}
