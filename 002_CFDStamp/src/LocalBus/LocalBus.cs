using CFDStamp.Implement;
using CFDStamp.Interface;
using CFDStamp.Utilities;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Web;
using Newtonsoft.Json;

namespace CFDStamp.LocalBus
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "LocalBus.LocalBus")]
    public interface LocalBus
    {
        [OperationContract(Action = "http://tempuri.org/LocalBus/TestGet", ReplyAction = "http://tempuri.org/LocalBus/TestGetResponse")]
        string TestGet(string elmsg);

        [OperationContract(Action = "http://tempuri.org/LocalBus/TestGetPost", ReplyAction = "http://tempuri.org/LocalBus/TestGetPostResponse")]
        string TestGetPost(GetInubeDoctos elmsg);

        [OperationContract(Action = "http://tempuri.org/LocalBus/CreateSession", ReplyAction = "http://tempuri.org/LocalBus/CreateSessionResponse")]
        Guid CreateSession(string id);

        [OperationContract(Action = "http://tempuri.org/LocalBus/DeleteSession", ReplyAction = "http://tempuri.org/LocalBus/DeleteSessionResponse")]
        void DeleteSession(string Sesion_Id);

        [OperationContract(Action = "http://tempuri.org/LocalBus/Login", ReplyAction = "http://tempuri.org/LocalBus/LoginResponse")]
        string Login(LoginEntryParams EntryParams);

        [OperationContract(Action = "http://tempuri.org/LocalBus/LogOut", ReplyAction = "http://tempuri.org/LocalBus/LogOutResponse")]
        void LogOut(LogOutEntryParams EntryParams);

        [OperationContract(Action = "http://tempuri.org/LocalBus/GetCFDINube", ReplyAction = "http://tempuri.org/LocalBus/GetCFDINubeResponse")]
        string GetCFDINube(GetCFDIEntryParams EntryParams);

        [OperationContract(Action = "http://tempuri.org/LocalBus/CallService", ReplyAction = "http://tempuri.org/LocalBus/CallServiceResponse")]
        Stream CallService(CallServiceEntryParams EntryParams);
    }

    /// <summary>
    /// Tipo de operación
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "RestConstant", Namespace = "http://schemas.datacontract.org/2004/07/LocalBus")]
    public enum RestConstant
    {
        [EnumMember]
        GET = 1,
        [EnumMember]
        PUT = 2,
        [EnumMember]
        POST = 3,
        [EnumMember]
        DELETE = 4
    }
}
