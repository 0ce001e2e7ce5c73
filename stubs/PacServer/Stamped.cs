// Stand-in for the PAC's record of what it stamped (not part of this project): one JSON array in
// <DataFolder>/stamped.json, one entry per stamp, read back by whoever asks about a UUID or an RFC.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PacServer
{
    class Stamped
    {
        public static string Folder;

        public string UUID;
        public string RfcEmisor;
        /// <summary>The document's date (Fecha, or FechaExp of a withholding).</summary>
        public string Fecha;
        public string FechaTimbrado;
        /// <summary>TipoDeComprobante of a CFDI (I, E, N, ...), or "Retenciones".</summary>
        public string Tipo;
        /// <summary>"Vigente" when stamped.</summary>
        public string Estado;

        static string FilePath { get { return Path.Combine(Folder, "stamped.json"); } }

        public static List<Stamped> All()
        {
            return File.Exists(FilePath) ? JsonConvert.DeserializeObject<List<Stamped>>(File.ReadAllText(FilePath)) : new List<Stamped>();
        }

        /// <summary>
        /// The additional service asked for an RFC: the request as it came, and what this PAC stamped for
        /// that RFC (JSON).
        /// </summary>
        public static string AdditionalService(string rfc, string documentType, string request)
        {
            return JsonConvert.SerializeObject(new { Servicio = request, Rfc = rfc, TipoDocumento = documentType, Timbrados = All().Where(s => s.RfcEmisor == rfc) });
        }

        public static void Add(Stamped stamped)
        {
            List<Stamped> all = All();
            all.Add(stamped);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Formatting.Indented));
        }
    }
}
