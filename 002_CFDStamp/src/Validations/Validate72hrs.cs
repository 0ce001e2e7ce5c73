using System;

namespace CFDStamp.Validations
{
    /// <summary>
    /// SAT stamps a CFDI only when it was issued before the server's time and at most 72 hours
    /// ago.
    /// </summary>
    public static class Validate72hrs
    {
        public static bool validaFechaEmisionMenorServidorYMenor72H(DateTime fecha, SaciEntities.Sessions.Type appType, int offset)
        {
            throw new NotImplementedException();
        }
    }
}
