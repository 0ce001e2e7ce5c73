// Stand-in for the application server's SaciReferences library (not part of this project):
// client of the sessions service at <SaciEndPoint>sessions (values kept for a signed-in session).
using System.ServiceModel;
using SaciEntities.Sessions;
using SaciEntities.Sessions.Etc;

namespace SaciReferences.SessionsServices
{
    [ServiceContract(ConfigurationName = "SessionsServices.ISessionServices")]
    public interface ISessionServices
    {
        /// <summary>The signed-in session with this guid (user and application filled).</summary>
        [OperationContract]
        Session GetSession(Session session);

        [OperationContract]
        string GetValue(Session session, string key);

        [OperationContract]
        ObSession GetValueObSession(Session session, string key);

        [OperationContract]
        void SetValueObSession(Session session, string key, ObSession value);
    }

    public class SessionServicesClient : ClientBase<ISessionServices>, ISessionServices
    {
        public SessionServicesClient() { }

        public Session GetSession(Session session) => Channel.GetSession(session);

        public string GetValue(Session session, string key) => Channel.GetValue(session, key);

        public ObSession GetValueObSession(Session session, string key) => Channel.GetValueObSession(session, key);

        public void SetValueObSession(Session session, string key, ObSession value) => Channel.SetValueObSession(session, key, value);
    }
}
