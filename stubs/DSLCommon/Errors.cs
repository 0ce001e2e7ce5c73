// Stand-in for the application server's DSLCommon library (not part of this project):
// the exception with an error code that the services throw, and its handler.
using System;
using System.Diagnostics;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace DSLCommon
{
    public class ExceptionDSL : Exception
    {
        public string CodeError { get; }

        public ExceptionDSL(string message, string code) : base(message)
        {
            CodeError = code;
        }

        public ExceptionDSL(string message, string code, Exception inner) : base(message, inner)
        {
            CodeError = code;
        }
    }

    /// <summary>An error code with its message for the SACI clients and its AdminPAQ code.</summary>
    public class DSLError
    {
        public string Code { get; set; }
        public string SaciMessage { get; set; }
        public string AdminPAQCode { get; set; }
    }

    public static class DSLErrorHandler
    {
        public static DSLError DSLErrorConvert(string code)
        {
            return new DSLError { Code = code, AdminPAQCode = code, SaciMessage = "Error " + code };
        }

        /// <summary>Logs the error of a service method; the caller decides what to throw.</summary>
        public static void HandleError(Exception ex, string methodName)
        {
            WriteError(ex, methodName);
        }

        public static void WriteError(Exception ex, string methodName)
        {
            Logger.Write(new LogEntry(GetDetailErrorMessageExeption(ex), "ExceptionHandling", 1, 1, TraceEventType.Error, methodName, null));
        }

        public static void WriteAppLog(string text, string methodName)
        {
            Logger.Write(new LogEntry(text, "General", 1, 1, TraceEventType.Information, methodName, null));
        }

        public static string GetDetailErrorMessageExeption(Exception ex)
        {
            string detail = ex.GetType().Name + ": " + ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                detail += " | " + inner.Message;
            return detail;
        }
    }

    public static class CustomSoapException
    {
        public enum FaultCode { Client, Server }

        public static SoapException RaiseException(string message, string detail, FaultCode code, Exception inner)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode detailNode = doc.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
            detailNode.InnerText = detail;
            XmlQualifiedName faultCode = code == FaultCode.Client ? SoapException.ClientFaultCode : SoapException.ServerFaultCode;
            return new SoapException(message, faultCode, "", detailNode, inner);
        }
    }
}
