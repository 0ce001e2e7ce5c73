/*
 * Loads an XML file from the application's base folder into an XmlDocument and answers XPath
 * lookups for elements and attributes at any depth. The caught load failures do not throw. Instead
 * the constructor stores a Spanish message in LoadError, writes it through m_Debug, and leaves the
 * document empty, so every lookup returns null. Callers should check LoadError or handle null
 * results.
 */
using System;
using System.IO;
using System.Security;
using System.Xml;
using SaciLog;

namespace CFDStamp.Utilities
{
    public class XMLDictionaryManager
    {
        private XmlDocument diccionario = new XmlDocument();
        private string loadError = "";

        /// <summary>
        /// The setter replaces the loaded document, and later lookups query the new one.
        /// </summary>
        public XmlDocument Diccionario
        {
            get { return diccionario; }
            set { diccionario = value; }
        }

        /// <summary>
        /// Stays empty after a successful load.
        /// </summary>
        public string LoadError
        {
            get { return loadError; }
            set { loadError = value; }
        }

        public XMLDictionaryManager(string diccURL)
        {
            // Catch order is required: ArgumentNullException derives from ArgumentException, and
            // the path, directory and file exceptions derive from IOException. Each derived type
            // must precede its base. Exception types not listed propagate to the caller.
            try
            {
                // The name is always appended to the base folder, even when it is already an
                // absolute path.
                diccURL = AppDomain.CurrentDomain.BaseDirectory + @"\" + diccURL;
                // With no resolver, external DTDs and entities are not fetched during loading.
                diccionario.XmlResolver = null;
                diccionario.Load(diccURL);
            }
            catch (XmlException xmlEx)
            {
                LoadError = "Hay un error de carga o de análisis en el archivo XML. Excepción: " + xmlEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (ArgumentNullException argNullEx)
            {
                LoadError = "El valor de filename es null. Excepción: " + argNullEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (ArgumentException argEx)
            {
                LoadError = "filename es una cadena de longitud cero que solo contiene espacios en blanco o uno o varios caracteres no válidos definidos por InvalidPathChars. Excepción: " + argEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (PathTooLongException ptlEx)
            {
                LoadError = "La ruta de acceso especificada, el nombre de archivo o ambos superan la longitud máxima definida por el sistema.  Excepción: " + ptlEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (DirectoryNotFoundException dirNotFEx)
            {
                LoadError = "La ruta de acceso especificada no es válida. Excepción: " + dirNotFEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (FileNotFoundException fileNotFEx)
            {
                LoadError = "No se encontró el archivo especificado. Excepción: " + fileNotFEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (IOException ioEx)
            {
                LoadError = "Se produjo un error de E/S al abrir el archivo. Excepción: " + ioEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                LoadError = "filename especificó un archivo que es de solo lectura. Excepción: " + uaEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (NotSupportedException nsEx)
            {
                LoadError = "filename está en un formato no válido. Excepción: " + nsEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (SecurityException secEx)
            {
                LoadError = "El llamador no dispone del permiso requerido. Excepción: " + secEx.Message;
                m_Debug("PACService", LoadError);
            }
        }

        public XmlNode getSection(string sectionName)
        {
            // Prefixing // matches at any depth, and sectionName may carry its own path and
            // predicates. Returns the first match in document order, or null.
            return diccionario.SelectSingleNode("//" + sectionName);
        }

        public XmlNodeList getSections(string sectionName)
        {
            // Same search, returning every match, or an empty list when none matches.
            return diccionario.SelectNodes("//" + sectionName);
        }

        public XmlAttribute getXmlAttribute(string sectionName, string attributeName)
        {
            XmlNode node = diccionario.SelectSingleNode("//" + sectionName);
            if (node != null)
            {
                // ./@name selects the attribute as a node, hence the cast.
                XmlAttribute xmlA = (XmlAttribute)node.SelectSingleNode("./@" + attributeName);
                if (xmlA != null)
                {
                    return xmlA;
                }
            }
            return null;
        }

        public string getXmlAttributeValue(string sectionName, string attributeName)
        {
            XmlNode node = diccionario.SelectSingleNode("//" + sectionName);
            if (node != null)
            {
                XmlAttribute xmlA = (XmlAttribute)node.SelectSingleNode("./@" + attributeName);
                if (xmlA != null)
                {
                    return xmlA.Value;
                }
            }
            return null;
        }

        public void m_Debug(string arq, string cadena)
        {
            try
            {
                if (Directory.Exists(@"\cac\"))
                {
                    // Overwrites the file, so the constructor keeps only the latest error in
                    // CAC_PACService.txt. Skipped when the folder is absent.
                    File.WriteAllLines(@"\cac\" + "CAC_" + arq + ".txt", cadena.Split(new char[] { '⌂' }));
                }
            }
            catch (Exception ex)
            {
                Logger.Write("NoCatched: " + ex.Message);
            }
        }
    }
}
