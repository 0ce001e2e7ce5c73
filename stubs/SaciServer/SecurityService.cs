// Stand-in for the application server's security and sessions services (not part of this
// project): signs in the users listed in the settings and keeps the values of each session.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.ServiceModel;
using SaciEntities.Sessions;
using SaciEntities.Sessions.Etc;

namespace SaciServer
{
    public class SecurityService : SaciReferences.SecurityService.ISecurityService
    {
        public Session Login(Session session)
        {
            string password = session.user?.name == null ? null : ConfigurationManager.AppSettings["user:" + session.user.name];
            if (password == null || password != session.user.password)
                throw new FaultException("Usuario o contraseña incorrectos");
            session.guid = Guid.NewGuid().ToString();
            session.user.password = null;
            SessionsService.Sessions[session.guid] = new SessionsService.Entry { Session = session };
            return session;
        }

        public void Authorize(string guidSession, Guid feature)
        {
            SessionsService.Find(guidSession);
        }
    }

    public class SessionsService : SaciReferences.SessionsServices.ISessionServices
    {
        public class Entry
        {
            public Session Session;
            public ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>();
        }

        public static readonly ConcurrentDictionary<string, Entry> Sessions = new ConcurrentDictionary<string, Entry>();

        /// <summary>The signed-in session with this guid; a fault when there is none.</summary>
        public static Entry Find(string guid)
        {
            if (guid != null && Sessions.TryGetValue(guid, out Entry entry)) return entry;
            throw new FaultException("Sesión no válida: " + guid);
        }

        public Session GetSession(Session session) => Find(session.guid).Session;

        public string GetValue(Session session, string key)
        {
            Find(session.guid).Values.TryGetValue(key, out object value);
            return value as string ?? ConfigurationManager.AppSettings["session:" + key];
        }

        public ObSession GetValueObSession(Session session, string key)
        {
            Find(session.guid).Values.TryGetValue(key, out object value);
            return value as ObSession;
        }

        public void SetValueObSession(Session session, string key, ObSession value)
        {
            Find(session.guid).Values[key] = value;
        }
    }
}
