/*
 * Enumerates outcomes of an FTP access attempt, from no error to unknown failure.
 */
using CFDStamp.Utilities;
using DSLCommon;
using SaciBus;
using SecurityManager;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;

namespace CFDStamp.Implement.Certificate
{
    public enum ErrorFTP
    {
        /// <summary>
        /// NotError is zero, the enum's default value.
        /// </summary>
        NotError,
        NotNetworkAvailable,
        NotFTPAvailable,
        FileNotFound,
        Unknown
    }
}
