/*
 * Removes chosen namespace declarations from one element of an XML string and returns the
 * re-serialized text. On any error it logs the message and returns the input unchanged.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using SaciLog;

namespace CFDStamp.Utilities
{
    public class XDocManager
    {
        public string RemoveNamespacesByName(string document, string nodeName, string[] namespacePrefixes)
        {
            string documentWithoutNamespaces = document;
            try
            {
                var xDoc = XDocument.Parse(document);
                // More than one element with this local name, or none while prefixes are given,
                // ends in the catch block and returns the input.
                var searchNode = xDoc.Descendants().SingleOrDefault(p => p.Name.LocalName == nodeName);
                foreach (var nameSpace in namespacePrefixes)
                {
                    // Matches a declaration such as xmlns:xsi by its prefix, here xsi, on this
                    // element only.
                    searchNode.Attributes().Where(x => x.IsNamespaceDeclaration && x.Name.LocalName.Equals(nameSpace)).Remove();
                }
                if (xDoc.Declaration != null && !string.IsNullOrWhiteSpace(xDoc.Declaration.ToString()))
                {
                    // XDocument.ToString omits the declaration, so it is prepended. The body comes
                    // out indented.
                    documentWithoutNamespaces = xDoc.Declaration.ToString() + xDoc.ToString();
                }
                else
                {
                    documentWithoutNamespaces = xDoc.ToString();
                }
            }
            catch (Exception ex)
            {
                manageException(ex);
            }
            return documentWithoutNamespaces;
        }

        private void manageException(Exception ex)
        {
            Logger.Write(ex.Message);
        }

    }
}
