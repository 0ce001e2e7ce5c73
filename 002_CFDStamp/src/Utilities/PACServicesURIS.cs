/*
 * Reads PACServices.config from the application folder once, in the static constructor, and keeps
 * it as an XDocument shared by all instances. getURL then finds an element by local name and
 * returns its value attribute. When the file's text does not decrypt, that text is encrypted and
 * written back, so later starts read the encrypted form.
 */
using DSLCommon;
using SaciLog;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CFDStamp.Utilities
{
    public class PACServicesURIS
    {
        static readonly XDocument pacServicesXml;

        static PACServicesURIS()
        {
            bool isDecrypted;
            bool isEncrypted;
            string plainText;
            string encryptedText;
            string fileLocation = AppDomain.CurrentDomain.BaseDirectory + @"\" + "PACServices.config";
            plainText = Util.tryDecrypt(File.ReadAllText(fileLocation), out isDecrypted);
            if (!isDecrypted)
            {
                encryptedText = Util.tryEncrypt(plainText, out isEncrypted);
                if (isEncrypted)
                {
                    try
                    {
                        File.WriteAllText(fileLocation, encryptedText);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Error al guardar el archivo PACServices.config: " + ex.Message);
                    }
                }
            }
            // Parsed whether or not decryption succeeded. A parse failure here fails the type
            // initializer, so every later use of the class in the process throws.
            pacServicesXml = XDocument.Parse(plainText);
        }

        public string getURL(string documentType)
        {
            if (pacServicesXml != null)
            {
                string url = string.Empty;
                // SingleOrDefault throws if more than one element has this name. When none
                // matches, url stays empty.
                var element = pacServicesXml.Descendants().SingleOrDefault(p => p.Name.LocalName == documentType);
                if (element != null)
                {
                    url = element.Attribute("value").Value;
                }
                m_Debug("PACURL_Returned", url);
                return url;
            }
            return "";
        }

        public void m_Debug(string arq, string cadena)
        {
            try
            {
                if (Directory.Exists(@"\cac\"))
                {
                    // Overwrites \cac\CAC_<arq>.txt on the current drive, one line per ⌂-separated
                    // piece. Skipped when that folder is absent.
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
