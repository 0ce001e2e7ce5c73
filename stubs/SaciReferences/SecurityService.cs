// Stand-in for the application server's SaciReferences library (not part of this project):
// client of the security service at <SaciEndPoint>sacisecurity (sign-in and feature checks).
using System;
using System.ServiceModel;
using SaciEntities.Sessions;

namespace SaciReferences.SecurityService
{
    [ServiceContract(ConfigurationName = "SecurityService.ISecurityService")]
    public interface ISecurityService
    {
        /// <summary>Signs the session's user in; the session comes back with its guid.</summary>
        [OperationContract]
        Session Login(Session session);

        /// <summary>Fails when the session is unknown or may not use the feature.</summary>
        [OperationContract]
        void Authorize(string guidSession, Guid feature);
    }

    public class SecurityServicesClient : ClientBase<ISecurityService>, ISecurityService
    {
        public SecurityServicesClient() { }

        public Session Login(Session session) => Channel.Login(session);

        public void Authorize(string guidSession, Guid feature) => Channel.Authorize(guidSession, feature);
    }
}
