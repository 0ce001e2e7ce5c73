// Stand-in for the application server's licence-token check (not part of this project).
// It is a licence check: this stand-in has no licence to compare with and always refuses.
using System;

namespace SaciTokenUtils
{
    public class SaciTokenManagment
    {
        public static SaciTokenManagment Instance { get; } = new SaciTokenManagment();

        private SaciTokenManagment() { }

        public void ValidarToken(SaciEntities.Sessions.Type applicationType, string token)
        {
            throw new Exception("Token de licencia no válido para " + applicationType);
        }
    }
}
