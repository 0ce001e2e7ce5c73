// Stand-in for the document store library "ADD" (DigitalStorage, not part of this project): the
// files of the store, the same ones the SaciServer stand-in's digitalstorage service serves.
// <Folder>/<company>/company.json names the company's storage ("provider": "Lucene" or the SQL
// store); <Folder>/<company>/documents/<guid>.json is the JSON list of a document's index terms
// (guid, type, status, hash, uuid, metadata, references, ...), its body beside it in <guid>.xml.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DSLCommon;
using Indexer.Implement.Index;
using Mono.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaciEntities.Sessions;

namespace DigitalStorage
{
    public static class Store
    {
        /// <summary>The store's folder; the host sets it, else the "DataFolder" setting.</summary>
        public static string Folder = ConfigurationManager.AppSettings["DataFolder"] ?? "data";

        public static readonly object Lock = new object();

        public static string DocumentFile(string company, string guid) => Path.Combine(Folder, company, "documents", guid.ToLowerInvariant() + ".json");

        public static string XmlFile(string company, string guid) => Path.ChangeExtension(DocumentFile(company, guid), ".xml");

        /// <summary>The "provider" of the company's company.json.</summary>
        public static string Provider(string company)
        {
            string file = Path.Combine(Folder, company ?? "", "company.json");
            if (company == null || !File.Exists(file))
                throw new ExceptionDSL("No existe la empresa " + company + " en el almacén", "12404");
            return (string)JObject.Parse(File.ReadAllText(file))["provider"];
        }

        /// <summary>The company (ControlTagSaci.GuidDSL) of a signed-in session, from the sessions service.</summary>
        public static string Company(string guidSession)
        {
            var client = new SaciReferences.SessionsServices.SessionServicesClient();
            return client.GetValueObSession(new Session { guid = guidSession }, "ObSession")?.ControlTagSaci?.GuidDSL
                ?? throw new ExceptionDSL("La sesión no tiene empresa", "12401");
        }

        public static List<IndexTerm> Read(string company, string guid)
        {
            string file = DocumentFile(company, guid);
            lock (Lock)
                return File.Exists(file) ? JsonConvert.DeserializeObject<List<IndexTerm>>(File.ReadAllText(file)) : null;
        }

        public static string Get(List<IndexTerm> terms, string name)
            => terms?.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

        public static string Get(string company, string guid, string name) => Get(Read(company, guid), name);

        /// <summary>Writes these terms of the document (a null value removes one), creating it when new; the status also as "appStatus".</summary>
        public static void Set(string company, string guid, params KeyValuePair<string, string>[] values)
        {
            lock (Lock)
            {
                string file = DocumentFile(company, guid);
                List<IndexTerm> terms = Read(company, guid) ?? new List<IndexTerm> { new IndexTerm { Name = "guid", Value = guid.ToLowerInvariant() } };
                foreach (var value in values.Concat(values.Where(v => v.Key == "status").Select(v => new KeyValuePair<string, string>("appStatus", v.Value))))
                {
                    terms.RemoveAll(t => string.Equals(t.Name, value.Key, StringComparison.OrdinalIgnoreCase));
                    if (value.Value != null)
                        terms.Add(new IndexTerm { Name = value.Key, Value = value.Value });
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonConvert.SerializeObject(terms, Formatting.Indented));
            }
        }

        public static void Set(string company, string guid, string name, string value) => Set(company, guid, new KeyValuePair<string, string>(name, value));

        public static IEnumerable<List<IndexTerm>> Documents(string company)
        {
            string folder = Path.Combine(Folder, company, "documents");
            lock (Lock)
                return Directory.Exists(folder)
                    ? Directory.GetFiles(folder, "*.json").Select(f => JsonConvert.DeserializeObject<List<IndexTerm>>(File.ReadAllText(f))).ToList()
                    : new List<List<IndexTerm>>();
        }

        /// <summary>The documents whose terms meet every "field:value" of the query.</summary>
        public static IEnumerable<List<IndexTerm>> Search(string company, string query)
        {
            var terms = Regex.Matches(query, "\"([^\":]+):([^\"]*)\"").Cast<Match>()
                .Select(m => new { Field = m.Groups[1].Value, Value = m.Groups[2].Value }).ToList();
            return Documents(company).Where(d => terms.All(t => Matches(Get(d, t.Field), t.Value)));
        }

        /// <summary>"[from TO to]" compares numbers; any other value must equal one word of the stored value.</summary>
        public static bool Matches(string stored, string value)
        {
            if (stored == null) return false;
            var range = Regex.Match(value, @"^\[(-?\d+) TO (-?\d+)\]$");
            if (range.Success)
                return long.TryParse(stored, out long v) && v >= long.Parse(range.Groups[1].Value) && v <= long.Parse(range.Groups[2].Value);
            return Regex.Split(stored, @"[^\w-]+").Contains(value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The certificate document: certificate and encrypted key (Base64) and its SAT number.</summary>
        public static Certificado ReadCertificate(string company, string guid)
        {
            var terms = Read(company, guid);
            return terms == null ? null : new Certificado
            {
                LlavePublica = Get(terms, "certificate"),
                LlavePrivada = Get(terms, "key"),
                CertificateInf = new CertificateInformation { SerialNumber = Get(terms, "serial") }
            };
        }

        /// <summary>The terms of a certificate document (as ReadCertificate reads them); none without a certificate.</summary>
        public static KeyValuePair<string, string>[] CertificateTerms(Certificado certificate, string rfc)
        {
            if (certificate?.LlavePublica == null) return new KeyValuePair<string, string>[0];
            var x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(certificate.LlavePublica));
            return new[]
            {
                DigitalStorage.Term("rfc", rfc),
                DigitalStorage.Term("serial", Util.getCertNumber(x509)),
                DigitalStorage.Term("certificate", certificate.LlavePublica),
                DigitalStorage.Term("key", certificate.LlavePrivada)
            };
        }

        /// <summary>
        /// Opens the certificate's encrypted PKCS#8 key with the password and checks that it is the
        /// key of the certificate (and that the certificate is the RFC's); the PFX of both on success.
        /// </summary>
        public static ValidateCerResponse ValidateCertificate(Certificado certificate, string rfc, string password)
        {
            var response = new ValidateCerResponse();
            if (certificate == null)
            {
                response.AddError("No existe el certificado");
                return response;
            }
            var x509 = new Mono.Security.X509.X509Certificate(Convert.FromBase64String(certificate.LlavePublica));
            System.Security.Cryptography.RSA key;
            try
            {
                var encrypted = new PKCS8.EncryptedPrivateKeyInfo(Convert.FromBase64String(certificate.LlavePrivada));
                byte[] decrypted = new Mono.Security.X509.PKCS12 { Password = password }.Decrypt(encrypted.Algorithm, encrypted.Salt, encrypted.IterationCount, encrypted.EncryptedData);
                key = PKCS8.PrivateKeyInfo.DecodeRSA(new PKCS8.PrivateKeyInfo(decrypted).PrivateKey);
            }
            catch (Exception)
            {
                response.AddError("La contraseña de la llave privada es incorrecta");
                return response;
            }
            if (!key.ExportParameters(false).Modulus.SequenceEqual(x509.RSA.ExportParameters(false).Modulus))
                response.AddError("La llave privada no corresponde al certificado");
            if (!string.IsNullOrEmpty(rfc) && !x509.SubjectName.Contains(rfc))
                response.AddError("El certificado no corresponde al RFC " + rfc);
            if (response.HasError)
                return response;
            var pfx = new Mono.Security.X509.PKCS12 { Password = password };
            pfx.AddCertificate(x509);
            pfx.AddPkcs8ShroudedKeyBag(key);
            response.PFX = pfx.GetBytes();
            return response;
        }
    }
}
