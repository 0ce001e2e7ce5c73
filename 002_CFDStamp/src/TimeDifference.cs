using Series.model;
using System;
using Domain.App.Seed;
using Domain.App.Series;
using SaciData.Sessions;
using Consecutivo.control;
using SaciEntities;

namespace CFDStamp
{
    /// <summary>
    /// Only forwards construction to TimeDifferenceBase with either an application type or a URL
    /// key.
    /// </summary>
    public class TimeDifference : TimeDifferenceBase
    {
        public TimeDifference(SaciEntities.Sessions.Type appType):base(appType)
        {            
        }

        public TimeDifference(string aUrlKey) : base(aUrlKey)
        {        }

    }
}
