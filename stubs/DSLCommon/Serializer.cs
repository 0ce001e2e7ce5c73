// Stand-in for the application server's DSLCommon library (not part of this project):
// XML (de)serialization of the documents and messages, and small helpers.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using UtilsCryptography;

namespace DSLCommon
{
    public static class Serializer
    {
        public static string SerializeObject(object value)
        {
            return Serialize(new XmlSerializer(value.GetType()), value, null);
        }

        public static string SerializeObject<T>(T value)
        {
            return Serialize(new XmlSerializer(typeof(T)), value, null);
        }

        /// <summary>Serializes with the namespace as default namespace and the root's, declared under the prefix.</summary>
        public static string SerializeObjectAddingNamespace<T>(T value, string nameSpace, string prefix)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(prefix, nameSpace);
            return Serialize(new XmlSerializer(typeof(T), null, new Type[0], new XmlRootAttribute { Namespace = nameSpace }, nameSpace), value, namespaces);
        }

        public static T DeserializeObject<T>(string xml)
        {
            return (T)DeserializeObject(xml, typeof(T));
        }

        public static object DeserializeObject(string xml, Type type)
        {
            using (StringReader reader = new StringReader(xml))
                return new XmlSerializer(type).Deserialize(reader);
        }

        /// <summary>Reads xml whose elements are in the namespace as if they had none.</summary>
        public static T DeserializeObjectRemovingNamespace<T>(string xml, string nameSpace)
        {
            return DeserializeObject<T>(xml.Replace(" xmlns=\"" + nameSpace + "\"", ""));
        }

        public static XmlElement GetXMLElement(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        public static string UTF8ByteArrayToString(byte[] characters)
        {
            return new UTF8Encoding(false).GetString(characters);
        }

        private static string Serialize(XmlSerializer serializer, object value, XmlSerializerNamespaces namespaces)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding(false)))
                    serializer.Serialize(writer, value, namespaces);
                return UTF8ByteArrayToString(stream.ToArray());
            }
        }
    }

    public static class Util
    {
        public static string GetHashCodeFromString(string text)
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        public static bool HasMethod(object value, string methodName)
        {
            return value != null && value.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance) != null;
        }

        /// <summary>Serial number of a certificate as SAT writes it: the ASCII digits of its hex serial.</summary>
        public static string getCertNumber(X509Certificate2 certificate)
        {
            byte[] serial = certificate.GetSerialNumber();
            Array.Reverse(serial);
            return Encoding.ASCII.GetString(serial);
        }

        /// <summary>Removes the characters that XML 1.0 does not allow.</summary>
        public static string removeInvalidCharacters(string text)
        {
            return Regex.Replace(text, "[^\\x09\\x0A\\x0D\\x20-\\uD7FF\\uE000-\\uFFFD]", "");
        }

        /// <summary>The out flag reports success; on failure the value comes back unchanged.</summary>
        public static string tryEncrypt(string value, out bool isEncrypt)
        {
            try
            {
                isEncrypt = true;
                return CryptoProvider.Encrypt(value);
            }
            catch (Exception)
            {
                isEncrypt = false;
                return value;
            }
        }

        public static string tryDecrypt(string value, out bool isDecrypt)
        {
            try
            {
                isDecrypt = true;
                return CryptoProvider.Decrypt(value);
            }
            catch (Exception)
            {
                isDecrypt = false;
                return value;
            }
        }
    }
}
