/*
 * Credentials plus directory and file locations for the FTP requests.
 */
namespace CFDStamp.Implement {
    public class InformationConnection {
        public string path;
        public string fullPath;
        public string userName;
        public string password;
    }
}
