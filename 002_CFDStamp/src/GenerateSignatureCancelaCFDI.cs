/*
 * Builds signed cancellation requests for a list of folio UUIDs in two schema families, CFDI and
 * CFDI40, each in a plain and a namespace-adjusted variant. It also has a text-level path that
 * seals an already serialized XML string. Each Generar method fills a Cancelacion with the
 * upper-cased RFC, a whole-second date and the folios, serializes it to text, and loads the PFX
 * with its password. It then passes the certificate and that text to
 * BLCryptographicService.ApplySignature. The resulting XML-DSig Signature is copied field by field
 * into the schema's own Signature type, along with the issuer, serial and raw bytes of the signing
 * certificate. getXMLCancelServicesSigned instead signs a ready string and passes five text values
 * to SetSignatureCancelServicesNodeToXML, which fills a configured template and appends it to the
 * root element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using DSLCommon.CFDI;
using System.Security.Cryptography.Xml;
using Stamping.BusinessLayer;
using Mono.Security.X509;
using Mono.Security.Cryptography;
using Mono.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using CFDStamp.Utilities;
using System.Globalization;

namespace CFDStamp
{
    /// <summary>
    /// Holds no fields; each method builds its own certificate object and BLCryptographicService on
    /// every call.
    /// </summary>
    internal class GenerateSignatureCancelaCFDI
    {
        /// <summary>
        /// Returns the cancellation with Signature filled, taking only each folio's UUID from the
        /// input; a null RFC throws NullReferenceException and a null list throws
        /// ArgumentNullException at the Select.
        /// </summary>
        internal DSLCommon.CFDI.Cancelacion GenerarSignature(string RFC, DateTime Fecha, List<DSLCommon.PAC.CancelacionFolios> listaFolios, byte[] bytesPFX, string password)
        {
            // Formatting with the sortable pattern and parsing it back drops fractional seconds
            // and offset information: a time ending in .750 seconds comes back with zero
            // milliseconds, and the parsed value has Unspecified kind. ToUpper uses the current
            // culture.
            DSLCommon.CFDI.Cancelacion cancel = new DSLCommon.CFDI.Cancelacion
            {
                RfcEmisor = RFC.ToUpper(),
                Fecha = DateTime.Parse(string.Format("{0:s}", Fecha), System.Globalization.CultureInfo.InvariantCulture)
            };

            // An empty list gives an empty Folios array, and duplicate UUIDs are kept as they are.
            List<DSLCommon.CFDI.CancelacionFolios> cfolios = listaFolios.Select(w => new DSLCommon.CFDI.CancelacionFolios { UUID = w.UUID }).ToList();
            cancel.Folios = cfolios.ToArray();
            // Serialization runs before Signature is assigned, so the signed text is the request
            // without its signature node, which matches the enveloped-signature transform written
            // below, under which the Signature element is left out of the digest.
            string cadenaOriginal = DSLCommon.Serializer.SerializeObject<DSLCommon.CFDI.Cancelacion>(cancel);
            // The cleaned text, not the raw serialization, is what gets signed, so any change to
            // this cleaning changes the digest.
            cadenaOriginal = DSLCommon.Util.removeInvalidCharacters(cadenaOriginal);
            // MachineKeySet puts the imported private key in the machine key store rather than the
            // current user's profile; a wrong password or unreadable PFX throws
            // CryptographicException here.
            X509Certificate2 x509 = new X509Certificate2(bytesPFX, password, X509KeyStorageFlags.MachineKeySet);
            BLCryptographicService blCryptoGraphicService = new BLCryptographicService();
            // Only SignedInfo, the first reference and SignatureValue are carried over from this
            // Signature; anything else it holds is not copied.
            Signature signLocal = blCryptoGraphicService.ApplySignature(x509, cadenaOriginal);
            cancel.Signature = new DSLCommon.CFDI.SignatureType();
            cancel.Signature.SignedInfo = new DSLCommon.CFDI.SignedInfoType();
            cancel.Signature.SignedInfo.CanonicalizationMethod = new DSLCommon.CFDI.CanonicalizationMethodType();
            cancel.Signature.SignedInfo.CanonicalizationMethod.Algorithm = signLocal.SignedInfo.CanonicalizationMethodObject.Algorithm;
            cancel.Signature.SignedInfo.SignatureMethod = new DSLCommon.CFDI.SignatureMethodType();
            cancel.Signature.SignedInfo.SignatureMethod.Algorithm = signLocal.SignedInfo.SignatureMethod;
            cancel.Signature.SignedInfo.Reference = new DSLCommon.CFDI.ReferenceType();
           
            // Se recupera información del reference
            Reference signLocalReference = (Reference)signLocal.SignedInfo.References[0];
            // Taking References[0] requires ApplySignature to have produced at least one
            // reference; an empty collection throws, and any further references are ignored.
            cancel.Signature.SignedInfo.Reference.URI = signLocalReference.Uri;
            // Se incorporan los transforms    
            List<TransformType> transforms = new List<TransformType>();
            // The transform list is written here instead of copied from signLocalReference, so it
            // holds exactly one enveloped-signature entry whatever transforms the computed
            // reference carried.
            transforms.Add(new TransformType { Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature" });
            cancel.Signature.SignedInfo.Reference.Transforms = transforms.ToArray();
            cancel.Signature.SignedInfo.Reference.DigestMethod = new DigestMethodType();
            cancel.Signature.SignedInfo.Reference.DigestMethod.Algorithm = signLocalReference.DigestMethod;
            // DigestValue and SignatureValue are assigned as the byte arrays of the computed
            // signature, with no re-encoding here.
            cancel.Signature.SignedInfo.Reference.DigestValue = signLocalReference.DigestValue;
            cancel.Signature.SignatureValue = signLocal.SignatureValue;
            cancel.Signature.KeyInfo = new KeyInfoType();
            cancel.Signature.KeyInfo.X509Data = new X509DataType();
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial = new X509IssuerSerialType();
            // Issuer is the issuer distinguished name as .NET formats it, GetSerialNumberString
            // gives the serial as hexadecimal text, and GetRawCertData gives the DER bytes;
            // together they identify the signing certificate.
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial.X509IssuerName = x509.Issuer;
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial.X509SerialNumber = x509.GetSerialNumberString();
            cancel.Signature.KeyInfo.X509Data.X509Certificate = x509.GetRawCertData();
            return cancel;
        }
        /// <summary>
        /// Same flow as GenerarSignature for the CFDI40 schema, where each folio also carries
        /// Motivo and FolioSustitucion and Folios is a list of wrappers around a single Folio.
        /// </summary>
        internal DSLCommon.CFDI40.Cancelacion GenerarSignatureCancelCFDI40(string RFC, DateTime Fecha, List<DSLCommon.CFDI40.CancelacionFolio> listaFolios, byte[] bytesPFX, string password)
        {
            DSLCommon.CFDI40.Cancelacion cancel = new DSLCommon.CFDI40.Cancelacion
            {
                RfcEmisor = RFC.ToUpper(),
                Fecha = DateTime.Parse(string.Format("{0:s}", Fecha), System.Globalization.CultureInfo.InvariantCulture)
            };
            cancel.Folios = new List<DSLCommon.CFDI40.CancelacionFolios>();
            foreach(var folio in listaFolios)
            {
                // A blank or whitespace-only FolioSustitucion becomes null, e.g. "  " is stored as
                // null, so blank and absent values are treated alike.
                cancel.Folios.Add(new DSLCommon.CFDI40.CancelacionFolios { Folio = new DSLCommon.CFDI40.CancelacionFolio { UUID = folio.UUID, Motivo = folio.Motivo, FolioSustitucion = string.IsNullOrWhiteSpace(folio.FolioSustitucion) ? null : folio.FolioSustitucion } });
            }
            string cadenaOriginal = DSLCommon.Serializer.SerializeObject<DSLCommon.CFDI40.Cancelacion>(cancel);
            cadenaOriginal = DSLCommon.Util.removeInvalidCharacters(cadenaOriginal);
            // Unlike the other methods, this load uses Exportable instead of MachineKeySet, so the
            // key goes to the default user key store and is marked exportable.
            X509Certificate2 x509 = new X509Certificate2(bytesPFX, password, X509KeyStorageFlags.Exportable);
            BLCryptographicService blCryptoGraphicService = new BLCryptographicService();
            Signature signLocal = blCryptoGraphicService.ApplySignature(x509, cadenaOriginal);
            cancel.Signature = new DSLCommon.CFDI40.SignatureType();
            cancel.Signature.SignedInfo = new DSLCommon.CFDI40.SignedInfoType();
            cancel.Signature.SignedInfo.CanonicalizationMethod = new DSLCommon.CFDI40.CanonicalizationMethodType();
            cancel.Signature.SignedInfo.CanonicalizationMethod.Algorithm = signLocal.SignedInfo.CanonicalizationMethodObject.Algorithm;
            cancel.Signature.SignedInfo.SignatureMethod = new DSLCommon.CFDI40.SignatureMethodType();
            cancel.Signature.SignedInfo.SignatureMethod.Algorithm = signLocal.SignedInfo.SignatureMethod;
            cancel.Signature.SignedInfo.Reference = new DSLCommon.CFDI40.ReferenceType();
            // Se recupera información del reference
            Reference signLocalReference = (Reference)signLocal.SignedInfo.References[0];
            cancel.Signature.SignedInfo.Reference.URI = signLocalReference.Uri;
            // Se incorporan los transforms    
            List<DSLCommon.CFDI40.TransformType> transforms = new List<DSLCommon.CFDI40.TransformType>();
            transforms.Add(new DSLCommon.CFDI40.TransformType { Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature" });
            cancel.Signature.SignedInfo.Reference.Transforms = transforms.ToArray();
            cancel.Signature.SignedInfo.Reference.DigestMethod = new DSLCommon.CFDI40.DigestMethodType();
            cancel.Signature.SignedInfo.Reference.DigestMethod.Algorithm = signLocalReference.DigestMethod;
            cancel.Signature.SignedInfo.Reference.DigestValue = signLocalReference.DigestValue;
            cancel.Signature.SignatureValue = signLocal.SignatureValue;
            cancel.Signature.KeyInfo = new DSLCommon.CFDI40.KeyInfoType();
            cancel.Signature.KeyInfo.X509Data = new DSLCommon.CFDI40.X509DataType();
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial = new DSLCommon.CFDI40.X509IssuerSerialType();
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial.X509IssuerName = x509.Issuer;
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial.X509SerialNumber = x509.GetSerialNumberString();
            cancel.Signature.KeyInfo.X509Data.X509Certificate = x509.GetRawCertData();
            return cancel;
        }
        /// <summary>
        /// Signs an already serialized XML string and returns it with a seal node appended;
        /// sealParams must hold xmlToSeal and certPass, or the lookups throw KeyNotFoundException.
        /// </summary>
        internal string getXMLCancelServicesSigned(System.Collections.Generic.Dictionary<string, string> sealParams, byte[] bytesPFX)
        {
            // All five keys start as empty strings, so a value not found below is inserted as
            // empty text and the later lookups in SetSignatureCancelServicesNodeToXML always find
            // their key.
            System.Collections.Generic.Dictionary<string, string> XMLAttributes = new System.Collections.Generic.Dictionary<string, string>()
            {{"Digest", ""}, {"Signature", ""}, {"Issuer", ""}, {"Serial","" }, { "Certificate", ""} };
            System.Xml.XmlDocument XmlDoc = new System.Xml.XmlDocument();
            System.Xml.XmlNode xmlNode;
            string strSerializedObject = "";
            // The cleaned string is both the text that gets signed and the document the seal is
            // appended to, so both see identical content.
            string cadenaOriginal = sealParams["xmlToSeal"];
            cadenaOriginal = DSLCommon.Util.removeInvalidCharacters(cadenaOriginal);
            X509Certificate2 x509 = new X509Certificate2(bytesPFX, sealParams["certPass"], X509KeyStorageFlags.MachineKeySet);
            BLCryptographicService blCryptoGraphicService = new BLCryptographicService();
            Signature signLocal = blCryptoGraphicService.ApplySignature(x509, cadenaOriginal);

            // This SignatureType only carries data: serializing it and reading the nodes back
            // gives the signature value and certificate bytes in the text form the serializer
            // writes, rather than encoding them here.
            DSLCommon.CFDI.SignatureType sign = new DSLCommon.CFDI.SignatureType();
            sign.KeyInfo = new DSLCommon.CFDI.KeyInfoType();
            sign.KeyInfo.X509Data = new DSLCommon.CFDI.X509DataType();
            sign.KeyInfo.X509Data.X509Certificate = x509.GetRawCertData();
            sign.SignatureValue = signLocal.SignatureValue;
            strSerializedObject = DSLCommon.Serializer.SerializeObject(sign);
            XmlDoc.LoadXml(strSerializedObject);
            // local-name() tests ignore namespaces, so these paths match whatever namespace the
            // serializer puts on the elements; the root must still be named SignatureType,
            // otherwise nothing matches and the value stays empty.
            string NodePath = "./*[local-name()='SignatureType']/*[local-name()='SignatureValue']";
            xmlNode = XmlDoc.SelectSingleNode(NodePath);
            if (xmlNode != null)
            {
                XMLAttributes["Signature"] = xmlNode.InnerText;
            }
            NodePath = "./*[local-name()='SignatureType']/*[local-name()='KeyInfo']/*[local-name()='X509Data']/*[local-name()='X509Certificate']";
            xmlNode = XmlDoc.SelectSingleNode(NodePath);
            if (xmlNode != null)
            {
                XMLAttributes["Certificate"] = xmlNode.InnerText;
            }
            // The computed Reference is serialized the same way so that its DigestValue text can
            // be pulled out.
            strSerializedObject = DSLCommon.Serializer.SerializeObject((Reference)signLocal.SignedInfo.References[0]);
            XmlDoc.LoadXml(strSerializedObject);
            // Unlike the paths above, //DigestValue has no local-name() test, so it matches only a
            // DigestValue element in no namespace; a namespaced one leaves Digest empty.
            xmlNode = XmlDoc.SelectSingleNode("//DigestValue");
            if (xmlNode != null)
            {
                XMLAttributes["Digest"] = xmlNode.InnerText;
            }

            // Issuer and serial come straight from the certificate, not from serialized XML.
            XMLAttributes["Issuer"] = x509.Issuer;
            XMLAttributes["Serial"] = x509.GetSerialNumberString();

            return SetSignatureCancelServicesNodeToXML(cadenaOriginal, XMLAttributes);
        }

     
        /// <summary>
        /// A null array throws ArgumentNullException; invalid UTF-8 sequences are decoded as
        /// replacement characters.
        /// </summary>
        internal string UTF8ByteArrayToString(byte[] characters)
        {
           return new System.Text.UTF8Encoding().GetString(characters);
        }
        /// <summary>
        /// Adds the configured signature template as the last child of the document's root element;
        /// empty input or no attributes returns the input unchanged.
        /// </summary>
        internal string SetSignatureCancelServicesNodeToXML(string XMLDoc, System.Collections.Generic.Dictionary<string, string> XMLAttributes)
        {
            // The checks run in this order, so empty XML is returned before XMLAttributes is read;
            // a null XMLAttributes with non-empty XML throws NullReferenceException at the count.
            if (string.IsNullOrEmpty(XMLDoc))
            {
                return XMLDoc;
            }
            // A non-empty dictionary still needs all five keys Digest, Signature, Issuer, Serial
            // and Certificate, or the lookups below throw KeyNotFoundException.
            if (XMLAttributes.Count == 0)
            {
                return XMLDoc;
            }
            string FinalXML = "";
            string digest = "";
            string signature = "";
            string issuer = "";
            string serial = "";
            string certificate = "";
            // The template is read again on every call from the CancelServicesSeal section of
            // StampDocument.config; its placeholders have the form @@Name@@.
            DocumentConfigItems configItems = new DocumentConfigItems();
            configItems.LoadConfigItems("StampDocument.config", "CancelServicesSeal");
            string sealTemplate = configItems.GetConfigItemValue("xml", "sealTemplate");
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver keeps LoadXml from fetching external DTDs or entities that the input
            // refers to.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.LoadXml(XMLDoc);
                digest = XMLAttributes["Digest"];
                // Each Replace swaps every occurrence of one placeholder for the value as plain
                // text; a placeholder the template lacks changes nothing.
                sealTemplate = sealTemplate.Replace("@@Digest@@", digest);
                signature = XMLAttributes["Signature"];
                sealTemplate = sealTemplate.Replace("@@Signature@@", signature);
                issuer = XMLAttributes["Issuer"];
                sealTemplate = sealTemplate.Replace("@@Issuer@@", issuer);
                serial = XMLAttributes["Serial"];
                sealTemplate = sealTemplate.Replace("@@Serial@@", serial);
                certificate = XMLAttributes["Certificate"];
                sealTemplate = sealTemplate.Replace("@@Certificate@@", certificate);
                XmlDocumentFragment xmlFragment = xmlDoc.CreateDocumentFragment();
                // InnerXml parses the filled template in this document's context, so the inserted
                // values must leave it well-formed; a parse failure throws XmlException.
                xmlFragment.InnerXml = sealTemplate;
                // The root element receives the fragment, also when the input starts with an XML
                // declaration or a comment.
                xmlDoc.DocumentElement.AppendChild(xmlFragment);
                // PreserveWhitespace is left false, so whitespace-only text between elements of
                // the input is gone from this output, and the output includes any XML declaration.
                FinalXML = xmlDoc.OuterXml;
                xmlFragment = null;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                xmlDoc = null;
            }
            return FinalXML;
        }
        /// <summary>
        /// CFDI variant of GenerarSignature: the signed text is serialized with NameSpace as the
        /// default namespace, then stripped of the literal declaration of oldNameSpace.
        /// </summary>
        internal DSLCommon.CFDI.Cancelacion GenerarSignatureRet(string RFC, DateTime Fecha, List<DSLCommon.PAC.CancelacionFolios> listaFolios, byte[] bytesPFX, string password, string NameSpace, string oldNameSpace)
        {
            DSLCommon.CFDI.Cancelacion cancel = new DSLCommon.CFDI.Cancelacion
            {
                RfcEmisor = RFC.ToUpper(),
                Fecha = DateTime.Parse(string.Format("{0:s}", Fecha), System.Globalization.CultureInfo.InvariantCulture)
            };

            List<DSLCommon.CFDI.CancelacionFolios> cfolios = listaFolios.Select(w => new DSLCommon.CFDI.CancelacionFolios { UUID = w.UUID }).ToList();
            cancel.Folios = cfolios.ToArray();
            string cadenaOriginal = DSLCommon.Serializer.SerializeObjectAddingNamespace<DSLCommon.CFDI.Cancelacion>(cancel, NameSpace, "");
            cadenaOriginal = DSLCommon.Util.removeInvalidCharacters(cadenaOriginal);
            // Example: with oldNameSpace "urn:x", the text xmlns="urn:x" is removed everywhere it
            // occurs and the spaces around it stay; the match is exact, so single-quoted or
            // differently spaced forms are not removed.
            string oldXmlnsDeclaration = string.Format("xmlns=\"{0}\"", oldNameSpace);
            if (!string.IsNullOrWhiteSpace(cadenaOriginal) && cadenaOriginal.Contains(oldXmlnsDeclaration))
            {
                // Only the signed text changes; the returned object keeps whatever namespaces its
                // own serialization gives it.
                cadenaOriginal = cadenaOriginal.Replace(oldXmlnsDeclaration, "");
            }

            X509Certificate2 x509 = new X509Certificate2(bytesPFX, password, X509KeyStorageFlags.MachineKeySet);
            BLCryptographicService blCryptoGraphicService = new BLCryptographicService();

            Signature signLocal = blCryptoGraphicService.ApplySignature(x509, cadenaOriginal);
            cancel.Signature = new DSLCommon.CFDI.SignatureType();
            cancel.Signature.SignedInfo = new DSLCommon.CFDI.SignedInfoType();
            cancel.Signature.SignedInfo.CanonicalizationMethod = new DSLCommon.CFDI.CanonicalizationMethodType();
            cancel.Signature.SignedInfo.CanonicalizationMethod.Algorithm = signLocal.SignedInfo.CanonicalizationMethodObject.Algorithm;
            cancel.Signature.SignedInfo.SignatureMethod = new DSLCommon.CFDI.SignatureMethodType();
            cancel.Signature.SignedInfo.SignatureMethod.Algorithm = signLocal.SignedInfo.SignatureMethod;
            cancel.Signature.SignedInfo.Reference = new DSLCommon.CFDI.ReferenceType();

            // Se recupera información del reference
            Reference signLocalReference = (Reference)signLocal.SignedInfo.References[0];
            cancel.Signature.SignedInfo.Reference.URI = signLocalReference.Uri;
            // Se incorporan los transforms    
            List<TransformType> transforms = new List<TransformType>();
            transforms.Add(new TransformType { Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature" });
            cancel.Signature.SignedInfo.Reference.Transforms = transforms.ToArray();
            cancel.Signature.SignedInfo.Reference.DigestMethod = new DigestMethodType();
            cancel.Signature.SignedInfo.Reference.DigestMethod.Algorithm = signLocalReference.DigestMethod;
            cancel.Signature.SignedInfo.Reference.DigestValue = signLocalReference.DigestValue;
            cancel.Signature.SignatureValue = signLocal.SignatureValue;
            cancel.Signature.KeyInfo = new KeyInfoType();
            cancel.Signature.KeyInfo.X509Data = new X509DataType();
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial = new X509IssuerSerialType();
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial.X509IssuerName = x509.Issuer;
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial.X509SerialNumber = x509.GetSerialNumberString();
            cancel.Signature.KeyInfo.X509Data.X509Certificate = x509.GetRawCertData();
            return cancel;
        }
        /// <summary>
        /// CFDI40 counterpart of GenerarSignatureRet, loading the key with MachineKeySet like the
        /// CFDI methods.
        /// </summary>
        internal DSLCommon.CFDI40.Cancelacion GenerarSignatureRet20(string RFC, DateTime Fecha, List<DSLCommon.CFDI40.CancelacionFolio> listaFolios, byte[] bytesPFX, string password, string NameSpace, string oldNameSpace)
        {
            DSLCommon.CFDI40.Cancelacion cancel = new DSLCommon.CFDI40.Cancelacion
            {
                RfcEmisor = RFC.ToUpper(),
                Fecha = DateTime.Parse(string.Format("{0:s}", Fecha), System.Globalization.CultureInfo.InvariantCulture)
            };
            cancel.Folios = new List<DSLCommon.CFDI40.CancelacionFolios>();
            foreach (var folio in listaFolios)
            {
                // FolioSustitucion is copied as given, so unlike GenerarSignatureCancelCFDI40 a
                // blank value is kept and not turned into null.
                cancel.Folios.Add(new DSLCommon.CFDI40.CancelacionFolios { Folio = new DSLCommon.CFDI40.CancelacionFolio { UUID = folio.UUID, Motivo = folio.Motivo, FolioSustitucion = folio.FolioSustitucion } });
            }
            string cadenaOriginal = DSLCommon.Serializer.SerializeObjectAddingNamespace(cancel, NameSpace, "");
            cadenaOriginal = DSLCommon.Util.removeInvalidCharacters(cadenaOriginal);
            string oldXmlnsDeclaration = string.Format("xmlns=\"{0}\"", oldNameSpace);
            if (!string.IsNullOrWhiteSpace(cadenaOriginal) && cadenaOriginal.Contains(oldXmlnsDeclaration))
            {
                cadenaOriginal = cadenaOriginal.Replace(oldXmlnsDeclaration, "");
            }
            X509Certificate2 x509 = new X509Certificate2(bytesPFX, password, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet);
            BLCryptographicService blCryptoGraphicService = new BLCryptographicService();
            Signature signLocal = blCryptoGraphicService.ApplySignature(x509, cadenaOriginal);
            cancel.Signature = new DSLCommon.CFDI40.SignatureType();
            cancel.Signature.SignedInfo = new DSLCommon.CFDI40.SignedInfoType();
            cancel.Signature.SignedInfo.CanonicalizationMethod = new DSLCommon.CFDI40.CanonicalizationMethodType();
            cancel.Signature.SignedInfo.CanonicalizationMethod.Algorithm = signLocal.SignedInfo.CanonicalizationMethodObject.Algorithm;
            cancel.Signature.SignedInfo.SignatureMethod = new DSLCommon.CFDI40.SignatureMethodType();
            cancel.Signature.SignedInfo.SignatureMethod.Algorithm = signLocal.SignedInfo.SignatureMethod;
            cancel.Signature.SignedInfo.Reference = new DSLCommon.CFDI40.ReferenceType();
            // Se recupera información del reference
            Reference signLocalReference = (Reference)signLocal.SignedInfo.References[0];
            cancel.Signature.SignedInfo.Reference.URI = signLocalReference.Uri;
            // Se incorporan los transforms    
            List<DSLCommon.CFDI40.TransformType> transforms = new List<DSLCommon.CFDI40.TransformType>();
            transforms.Add(new DSLCommon.CFDI40.TransformType { Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature" });
            cancel.Signature.SignedInfo.Reference.Transforms = transforms.ToArray();
            cancel.Signature.SignedInfo.Reference.DigestMethod = new DSLCommon.CFDI40.DigestMethodType();
            cancel.Signature.SignedInfo.Reference.DigestMethod.Algorithm = signLocalReference.DigestMethod;
            cancel.Signature.SignedInfo.Reference.DigestValue = signLocalReference.DigestValue;
            cancel.Signature.SignatureValue = signLocal.SignatureValue;
            cancel.Signature.KeyInfo = new DSLCommon.CFDI40.KeyInfoType();
            cancel.Signature.KeyInfo.X509Data = new DSLCommon.CFDI40.X509DataType();
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial = new DSLCommon.CFDI40.X509IssuerSerialType();
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial.X509IssuerName = x509.Issuer;
            cancel.Signature.KeyInfo.X509Data.X509IssuerSerial.X509SerialNumber = x509.GetSerialNumberString();
            cancel.Signature.KeyInfo.X509Data.X509Certificate = x509.GetRawCertData();
            return cancel;
        }

        /// <summary>
        /// Returns the public RSA exponent as big-endian bytes, or null when the key is not an
        /// RSACryptoServiceProvider; ExportParameters(false) reads only public values.
        /// </summary>
        private byte[] GetCertExponent(X509Certificate2 cert)
        {
            System.Security.Cryptography.RSACryptoServiceProvider rsaCSP = cert.PublicKey.Key as System.Security.Cryptography.RSACryptoServiceProvider;
            if (rsaCSP != null)
            {
                System.Security.Cryptography.RSAParameters rsaParam = rsaCSP.ExportParameters(false);
                return rsaParam.Exponent;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetCertExponent but returns the modulus, whose byte length is the key
        /// size divided by eight, e.g. 256 bytes for a 2048-bit key.
        /// </summary>
        private byte[] GetCertModulus(X509Certificate2 cert)
        {
            System.Security.Cryptography.RSACryptoServiceProvider rsaCSP = cert.PublicKey.Key as System.Security.Cryptography.RSACryptoServiceProvider;
            if (rsaCSP != null)
            {
                System.Security.Cryptography.RSAParameters rsaParam = rsaCSP.ExportParameters(false);
                return rsaParam.Modulus;
            }
            return null;
        }
    }
}
