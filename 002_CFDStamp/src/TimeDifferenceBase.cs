using System;
using SaciReferences.ConfigurationServices;

namespace CFDStamp
{
    /// <summary>
    /// Date and time of the PAC.
    /// </summary>
    public interface ITimeDifferenceWorkflow
    {
        DateTime GetCurrenPactDateTime();
    }

    /// <summary>
    /// Asks the PAC for its current date and time: the stamping service chosen by application
    /// type (payroll or AdminPAQ URL), or the withholding service whose URL setting is named.
    /// </summary>
    public class TimeDifferenceBase : ITimeDifferenceWorkflow
    {
        private readonly string _urlKey;
        private readonly bool _retenciones;

        public TimeDifferenceBase(SaciEntities.Sessions.Type appType)
        {
            _urlKey = appType == SaciEntities.Sessions.Type.CFDIContextNominas ? "URLNominas" : "URLAdminPAQ";
        }

        public TimeDifferenceBase(string aUrlKey)
        {
            _urlKey = aUrlKey;
            _retenciones = true;
        }

        public DateTime GetCurrenPactDateTime()
        {
            string url = new ConfigurationClient().GetValue("Fiscal", "AppSettings", _urlKey);
            if (_retenciones)
                return new RetencionesService.RetencionesStamping { Url = url }.getCurrentDateTime();
            return new Stamping2.Britevex { Url = url }.getCurrentDateTime();
        }
    }
}
