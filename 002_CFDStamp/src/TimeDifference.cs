/*
 * Passes either a session application type or a string key straight to TimeDifferenceBase, adding
 * nothing.
 */
using System;
using SaciEntities;

namespace CFDStamp
{
    public class TimeDifference : TimeDifferenceBase
    {
        public TimeDifference(SaciEntities.Sessions.Type appType):base(appType)
        {            
        }

        public TimeDifference(string aUrlKey) : base(aUrlKey)
        {        }

    }
}
