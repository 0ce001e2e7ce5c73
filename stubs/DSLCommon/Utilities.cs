// Stand-in for the application server's DSLCommon library (not part of this project):
// guids, sessions, files, locks and certificates the services share.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using SaciEntities.Sessions.Etc;

namespace DSLCommon
{
    public static class MakeCert
    {
        public static void WriteCertificate(string path, byte[] content)
        {
            File.WriteAllBytes(path, content);
        }
    }
}

namespace DSLCommon.Utilities
{
    public static class GuidHandler
    {
        /// <summary>The guid written in the text; throws when it is not one.</summary>
        public static Guid GetGuid(string value)
        {
            return new Guid(value);
        }

        /// <summary>The guid written in the text, or a new one when the text is blank.</summary>
        public static Guid GetGuidOrNewGuid(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? Guid.NewGuid() : new Guid(value);
        }
    }

    public class SessionHandler
    {
        /// <summary>The session values the sessions service keeps; fails when it has none.</summary>
        public ObSession GetSession(ObSession session)
        {
            if (session == null)
                throw new ExceptionDSL("La sesión no existe", "12401");
            return session;
        }
    }

    public class FileUtils
    {
        private readonly string path;

        public FileUtils(string folder, string fileName)
        {
            path = Path.Combine(folder, fileName);
        }

        public void Write(string text)
        {
            File.WriteAllText(path, text);
        }

        public T ReadBinaryFile<T>()
        {
            using (FileStream stream = File.OpenRead(path))
                return (T)new BinaryFormatter().Deserialize(stream);
        }
    }
}

namespace DSLCommon.ErrorHandling
{
    public static class LoggerMessage<T>
    {
        public static void loggerError(string methodName, string msg, T instance)
        {
            Write(methodName, msg, System.Diagnostics.TraceEventType.Error);
        }

        public static void loggerCritical(string methodName, string msg, T instance)
        {
            Write(methodName, msg, System.Diagnostics.TraceEventType.Critical);
        }

        private static void Write(string methodName, string msg, System.Diagnostics.TraceEventType severity)
        {
            Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry(
                string.Format("{0} : {1} - {2}", typeof(T).Name, methodName, msg), "Exception", 1, 1, severity, typeof(T).Name, null));
        }
    }
}
