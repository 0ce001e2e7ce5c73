// Stand-in for the application server's DSLCommon library (not part of this project):
// document statuses, types and metadata slots. Names that the callers write for one value
// (Spanish and English, upper and lower case) are equal members.
namespace DSLCommon
{
    public enum MetadataEstatus
    {
        Provisional = 0,
        Pendiente = Provisional,
        Initialized = 1,
        Capturado = Initialized,
        Issued = 2,
        PreProcesado = Issued,
        Emitido = Issued,
        Stamped = 3,
        Procesado = Stamped,
        Cancelled = 4,
        Cancelado = Cancelled,
        Error = 5,
        Queueing = 6,
        NoDefinido = 7,
        Generado = 8,
        Vigente = 9,
        Activo = 10
    }

    public enum MetadataType
    {
        CFD = 0,
        CFDI = CFD,
        CFDI_Doc = CFD,
        cfdi = CFD,
        GASTOS = 1,
        CFD_Doc = GASTOS,
        CFDI_Version_2_2_or_Previous = GASTOS,
        RETENCIONES = 2,
        Retenciones = RETENCIONES,
        CFDIRetenciones = RETENCIONES,
        CFDiRetenciones = RETENCIONES,
        cfdiretenciones = RETENCIONES,
        Certificado = 3,
        Reporte = 4,
        ReciboTextoEnriquecido = 5,
        DPIVA = 6,
        ValidationResult = 7,
        timbrefiscaldigital = 8
    }

    public enum MetadataAppType
    {
        Estatus = 0,
        estado = Estatus,
        DocumentMetadata = Estatus,
        CONTABILIDAD = 1,
        DocumentoSat = 2,
        NOTES = 3,
        NombreArchivoOriginal = 4,
        PROCESS = 5,
        REFERENCE = 6,
        ResultadoValidacion = 7,
        RetencionClave = 8,
        USR_RESPONSIBLE = 9
    }

    /// <summary>
    /// The client's document kinds and the PAC's kinds; a client kind that the PAC knows under its
    /// own name is that member (an invoice is a CFDI 4.0 invoice, a withholding a Retenciones 2.0,
    /// an electronic bill a CFDI 4.0).
    /// </summary>
    public enum PACDocumentType
    {
        CFDI_3_3_FACTURA,
        CFDI_3_3_NOMINA,
        CFDI_3_3_PAGOS,
        CFDI_4_0,
        CFDI_4_0_FACTURA,
        CFDI_4_0_NOMINA,
        CFDI_4_0_PAGOS,
        CFDI_RETENCIONES_1_0,
        CFDI_RETENCIONES_2_0,
        CFDI_RETENCIONES_2_0_o_4_0,
        Factura = CFDI_4_0_FACTURA,
        Nota = 100,
        NotaCargo,
        CartaPorte,
        Retencion33 = CFDI_RETENCIONES_2_0,
        ReciboHonorarios33 = 103,
        ReciboHonorarios33Retenciones = CFDI_RETENCIONES_2_0_o_4_0,
        TransportistaIndependiente = 104,
        Recepcion,
        FiscalBill,
        ElectronicBill = CFDI_4_0
    }
}
