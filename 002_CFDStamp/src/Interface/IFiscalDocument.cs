/*
 * Contract for fiscal documents that expose their digital stamp and original strings.
 */
using System;
using DSLCommon.CFDI;


namespace CFDStamp.Interface
{
    public interface IFiscalDocument
    {
        TimbreFiscalDigital GetTimbreFiscal();
        String GetOriginalStringComprobante();
        String GetOriginalStringTimbreFiscal(String xml);      
    }
}
