using System;

namespace CFDStamp.Validations
{
    /// <summary>
    /// SAT stamps a CFDI only when it was issued before the server's time and at most 72 hours
    /// ago.
    /// </summary>
    public static class Validate72hrs
    {
        /// <summary>The server's time is this machine's plus offset minutes.</summary>
        public static bool validaFechaEmisionMenorServidorYMenor72H(DateTime fecha, SaciEntities.Sessions.Type appType, int offset)
        {
            DateTime server = DateTime.Now.AddMinutes(offset);
            return fecha <= server && fecha >= server.AddHours(-72);
        }
    }
}
