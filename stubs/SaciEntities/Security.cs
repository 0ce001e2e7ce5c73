// Stand-in for the application server's SaciEntities library (not part of this project):
// the feature a service operation needs, checked by the security service's Authorize.
using System;
using System.Linq;

namespace SaciEntities.Security
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class FeatureAttribute : Attribute
    {
        public string Guid { get; }

        public FeatureAttribute(string featureGuid)
        {
            Guid = featureGuid;
        }
    }

    public static class GuidFeatureAttribute
    {
        /// <summary>Guid of the first FeatureAttribute among the attributes, or null.</summary>
        public static string Get(object[] attributes)
        {
            return attributes.OfType<FeatureAttribute>().Select(a => a.Guid).FirstOrDefault();
        }
    }
}
