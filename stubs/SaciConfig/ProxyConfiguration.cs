// Stand-in for the application server's SaciConfig library: the web proxy that calls to outside
// services go through, from the host's appSettings (ProxyServer, ProxyPort, ProxyUser,
// ProxyPassword); none when ProxyServer is not set.
using System.Configuration;

namespace SaciConfig
{
    public class ConnectionSettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    public static class ProxyConfiguration
    {
        public static ConnectionSettings GetProxyConfiguration()
        {
            string server = ConfigurationManager.AppSettings["ProxyServer"];
            if (string.IsNullOrEmpty(server))
                return null;
            return new ConnectionSettings
            {
                Server = server,
                Port = int.Parse(ConfigurationManager.AppSettings["ProxyPort"]),
                User = ConfigurationManager.AppSettings["ProxyUser"],
                Password = ConfigurationManager.AppSettings["ProxyPassword"]
            };
        }
    }
}
