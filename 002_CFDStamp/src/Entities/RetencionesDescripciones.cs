/*
 * Builds a lookup from two-digit retention codes to their Spanish descriptions. All 25 entries,
 * "01" through "25", are filled in the constructor, and callers read them from the public
 * dictionary.
 */
using System.Collections.Generic;

namespace CFDStamp.Entities
{
    public class RetencionesDescripciones
    {
        /// <summary>
        /// Public and mutable, so callers can read or change entries directly. Keys are zero-padded
        /// text, so "1" finds nothing where "01" does.
        /// </summary>
        public Dictionary<string, string> _descripciones;

        /// <summary>
        /// Each entry goes in through Dictionary.Add, which throws ArgumentException on a repeated
        /// key, so any new code must be unique. Descriptions come back exactly as written,
        /// including the trailing space on "02" and the final periods on several others.
        /// </summary>
        public RetencionesDescripciones()
        {
            _descripciones = new Dictionary<string, string>();
            _descripciones.Add("01", "Servicios profesionales");
            _descripciones.Add("02", "Regalías por derechos de autor ");
            _descripciones.Add("03", "Autotransporte terrestre de carga");
            _descripciones.Add("04", "Servicios prestados por comisionistas");
            _descripciones.Add("05", "Arrendamiento");
            _descripciones.Add("06", "Enajenación de acciones.");
            _descripciones.Add("07", "Enajenación de bienes objeto de la LIEPS, a través de mediadores, agentes, representantes, corredores, consignatarios o distribuidores");
            _descripciones.Add("08", "Enajenación de bienes inmuebles consignada en escritura pública");
            _descripciones.Add("09", "Enajenación de otros bienes, no consignada en escritura pública");
            _descripciones.Add("10", "Adquisición de desperdicios industriales");
            _descripciones.Add("11", "Adquisición de bienes consignada en escritura pública");
            _descripciones.Add("12", "Adquisición de otros bienes, no consignada en escritura pública");
            _descripciones.Add("13", "Otros retiros de AFORE.");
            _descripciones.Add("14", "Dividendos o utilidades distribuidas.");
            _descripciones.Add("15", "Remanente distribuible.");
            _descripciones.Add("16", "Intereses.");
            _descripciones.Add("17", "Arrendamiento en fideicomiso.");
            _descripciones.Add("18", "Pagos realizados a favor de residentes en el extranjero.");
            _descripciones.Add("19", "Enajenación de acciones u operaciones en bolsa de valores.");
            _descripciones.Add("20", "Obtención de premios.");
            _descripciones.Add("21", "Fideicomisos que no realizan actividades empresariales.");
            _descripciones.Add("22", "Planes personales de retiro.");
            _descripciones.Add("23", "Intereses reales deducibles por créditos hipotecarios.");
            _descripciones.Add("24", "Operaciones Financieras Derivadas de Capital");
            _descripciones.Add("25", "Otro tipo de retenciones");
        }
    }
}
