/*
 * Enumerates RFC registration states and verification types; values start at one, leaving zero
 * unmatched.
 */
namespace CFDStamp.DoctoDigital
{
    public enum RFCStatus
    {
        Registrado = 1,
        NoRegistrado = 2
    }

    public enum VerificationType
    {
        RFCNomina = 1
    }
}
