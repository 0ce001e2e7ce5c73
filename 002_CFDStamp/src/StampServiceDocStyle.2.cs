using SaciBus;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using CFDStamp.Implement;
using CFDStamp.Utilities;
using Domain.Helper.SSB;
using PSRDD.Utils;

// FRAMEWORK
using DSLCommon;
using WCF.Utility;
using SecurityManager;
using CFDStamp.Implement.Web;
using CFDStamp.Implement.Validation;
using UtilsExtensions.Extensors;
using Validator;
using CFDStamp.Implement.RichException;
using SettingsDB;
using SaciLog.SaciLog;
using CFDStamp.Interface;
using CFDStamp.Implement.Certificate;
using System.Data.SqlClient;
using DigitalStorageLogic.Digital;
using StorageBaseEntities.Entities;
using CFDStamp.DoctoDigital;
using System.Net.NetworkInformation;
using System.IdentityModel.Tokens;
using SaciTokenUtils;
using StorageBaseEntities;
using DSLCommon.CFDI;
using SecurityManager.EncryptUtil;
using System.Xml.Schema;
using CFDStamp.Implement.XMLSignature;
using Util;
using Newtonsoft.Json;
using PSRDD.Utils.Extensions;
using PSRDD.Utils.Common;
using CfdiUtilities.Helpers;

namespace CFDStamp
{
    /// <summary>
    /// Define el tipo de método a realizar.
    /// </summary>
    public enum RestMethod
    {
        /// <summary>
        /// Método Get.
        /// <para>Se utiliza para consultar un recurso.</para>
        /// </summary>
        GET = 0,
        /// <summary>
        /// Método Put.
        /// <para>Se utiliza para reemplazar un recurso.</para>
        /// </summary>
        PUT = 1,
        /// <summary>
        /// Método Post.
        /// <para>Se utiliza para crear un recurso.</para>
        /// </summary>
        POST = 2,
        /// <summary>
        /// Método Delete.
        /// <para>Se utiliza para eliminar un recurso.</para>
        /// </summary>
        DELETE = 3
    }

    /// <summary>
    /// Define la versión del documento.
    /// </summary>
    public enum pacDocumentType
    {
        /// <summary>
        /// CFDI 3.3
        /// </summary>
        CFDI_3_3 = 0,
    }
}
