// Stand-in for the PAC's record of what it stamped (not part of this project): one JSON array in
// <DataFolder>/stamped.json, one entry per stamp, read back by whoever asks about a UUID or an RFC, and updated by
// the cancellation services.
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
        /// <summary>"Vigente" when stamped, "Cancelado" once cancelled.</summary>
        public string Estado;
        /// <summary>The receiver's RFC.</summary>
        public string RfcReceptor;
        /// <summary>The UUIDs of the documents this one relates to (CfdiRelacionados).</summary>
        public List<string> Relacionados;
        /// <summary>
        /// Where its cancellation stands: empty, "En proceso" (waiting for the receiver), "Cancelado
        /// sin aceptación", "Cancelado con aceptación" or "Solicitud rechazada".
        /// </summary>
        public string EstatusCancelacion;
        /// <summary>When its cancellation was asked for.</summary>
        public string FechaCancelacion;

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
            Save(all);
        }

        public static void Save(List<Stamped> all)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Formatting.Indented));
        }
    }
}
