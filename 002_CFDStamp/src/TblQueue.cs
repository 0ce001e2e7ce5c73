/*
 * Describes the queue table as data. DefCampo holds one column's SQL type, size, nullability,
 * primary key flag, order and value, and TblQueue declares 24 such public fields. BDSession
 * serializes a TblQueue to XML and reads these settings to build its create, insert, update and
 * filter statements. Valor trims nvarchar text to the column size when it is assigned.
 */
using System;
using DSLCommon;
namespace CFDStamp
{
    public class DefCampo
    {
        private string valor;

        public int Tamanio { get; set; }
        public string Tipo { get; set; }
        public bool AllowNull { get; set; }
        public bool PrimaryKey { get; set; }
        public int OrderBy { get; set; }                                              

        // Constructos de la definicion del campo
        public DefCampo(string tipo, int tamanio, bool allowNull, bool primaryKey, int orderBy = 0)
        {            
            Tipo = tipo;
            Tamanio = tamanio;
            AllowNull = allowNull;
            PrimaryKey = primaryKey;  
            OrderBy = orderBy;
            
        }

        /// <summary>
        /// Leaves Tipo null, so Tipo must be set before a non-null Valor is assigned.
        /// </summary>
        public DefCampo() { }

        /// <summary>
        /// Propiedad donde se almacena el dato que se ingresa a la base de datos
        /// </summary>
        public string Valor
        {
            get
            {
                return valor;
            }

            set
            {
                // The type check ignores case. For example, RFC has Tamanio 15, so a 20-character
                // value keeps only its first 15 characters, while non-text types and null are
                // stored unchanged.
                if (value != null && Tipo.ToUpper() == "NVARCHAR")
                    if (value.Length > Tamanio)
                        valor = value.Substring(0, Tamanio);
                    else
                        valor = value;
                else
                    valor = value;               
            }
        }
    }

    // Clase de la tabla para la base de datos
    public class TblQueue : TblBase
    {
        /// <summary>
        /// The only primary key. This field, IdEmpresa and Prioridad are the non-nullable columns,
        /// so an insert fills in placeholders for them when they are empty: a new Guid for text and
        /// 0 for int.
        /// </summary>
        public DefCampo IdDocAPP = new DefCampo("nvarchar", 36, false, true,0);         //0
        public DefCampo IdDocPSRDD = new DefCampo("nvarchar", 36, true, false,0);       //1
        public DefCampo Estado = new DefCampo("nvarchar", 20, true, false, 0);          //2
        public DefCampo APPComentario = new DefCampo("nvarchar", 50, true, false,0);    //3
        public DefCampo LlaveAPP = new DefCampo("nvarchar", 50, true, false, 0);        //4
        public DefCampo FechaPeticion = new DefCampo("datetime", 0, true, false, 0);    //5
        public DefCampo BandProceso = new DefCampo("int", 0, true, false,0);            //6
        public DefCampo HashDocto = new DefCampo("nvarchar", 50, true, false, 0);       //7
        public DefCampo TipoDoctoPSRDD = new DefCampo("int", 0, true, false,0);         //8
        public DefCampo RFC = new DefCampo("nvarchar", 15, true, false, 0);             //9
        public DefCampo TipoDoctoADD = new DefCampo("int", 0, true, false, 0);          //10
        public DefCampo NoOperacion = new DefCampo("nvarchar", 36, true, false,0);      //11
        public DefCampo CodError = new DefCampo("nvarchar", 10, true, false, 0);        //12
        public DefCampo DescError = new DefCampo("nvarchar", 4000, true, false,0);      //13
        public DefCampo TipoError = new DefCampo("int", 0, true, false, 0);             //14
        public DefCampo TipoAplication = new DefCampo("int", 0, true, false, 0);        //15
        public DefCampo VerCodigo = new DefCampo("nvarchar", 36, true, false,0);        //16
        public DefCampo NumSerie = new DefCampo("nvarchar", 36, true, false,0);         //17
        public DefCampo ActCodigo = new DefCampo("nvarchar", 36, true, false, 0);       //18
        public DefCampo SitCodigo = new DefCampo("nvarchar", 36, true, false,0);        //19
        public DefCampo FileName = new DefCampo("nvarchar", 36, true, false,0);         //20
        public DefCampo StatusAck = new DefCampo("int", 0, true, false,0);              //21
        public DefCampo IdEmpresa = new DefCampo("nvarchar", 36, false, false, 0);      //22
        /// <summary>
        /// The consultation query orders by this column and appends it to any explicit select list.
        /// </summary>
        public DefCampo Prioridad = new DefCampo("int", 0, false, false, 0);            //23
        public TblQueue() { }
    }
}
