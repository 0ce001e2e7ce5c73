/*
 * Sends HTTP requests and returns their bodies. One flow posts JSON built by
 * DataContractJsonSerializer on a prepared request and keeps the reply for later parsing; the
 * other builds a request from settable properties and returns the body directly. Every constructor
 * adds TLS 1.1 and 1.2 to the process-wide ServicePointManager protocols.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Runtime.Serialization.Json;
using SaciConfig;
using Validator;
using System.Web;
using Newtonsoft.Json;

namespace CFDStamp
{
    /// <summary>
    /// Thin wrapper over HttpWebRequest with two separate flows: the uri constructors prepare
    /// "request" for ConsumeServiceJson, while the parameterless one fills
    /// Uri/Method/ContentType/PostData for MakeRequest, which builds its own request.
    /// </summary>
    public class restInterface
    {
        /// <summary>
        /// Only the uri constructors create this; after the parameterless constructor it stays
        /// null, and ConsumeServiceJson then throws NullReferenceException.
        /// </summary>
        public HttpWebRequest request;
        private HttpWebResponse resp;

        public string Uri { get; set; }
        public int Timeout { get; set; }
        public string ContentType { get; set; }
        public RestMethod Method { get; set; }
        public string PostData { get; set; }
        string resultJSON = String.Empty;

        public restInterface()        
        {
            // The |= keeps protocols already enabled and changes the setting for every later
            // connection in the process, not only for this instance.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            this.Uri = "";
            this.Method = RestMethod.GET;
            this.ContentType = "text/xml";
            this.PostData = "";
        }

        public restInterface(string uri)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // The request keeps HttpWebRequest's default GET method; callers must set
            // request.Method and ContentType before ConsumeServiceJson sends a body, since a GET
            // request refuses a request stream.
            request = (HttpWebRequest)WebRequest.Create(uri);
        }

        public restInterface(string uri, ConnectionSettings proxy)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // The port goes through Convert.ToInt32, so a non-numeric port throws FormatException
            // before any request is created.
            WebProxy prox = new WebProxy(proxy.Server, System.Convert.ToInt32(proxy.Port));            
            request = (HttpWebRequest)WebRequest.Create(uri);
            prox.Credentials = new NetworkCredential(proxy.User, proxy.Password);
            request.Proxy = prox;

        }
        public void ConsumeServiceJson(params object[] parameters)
        {
            try
            {
                string postdata;
                System.Text.StringBuilder serialized = new System.Text.StringBuilder();
                if (parameters != null && parameters.Count() != 0)
                {
                    // Objects are joined without separators, so two parameters give text like
                    // {...}{...} rather than a JSON array.
                    foreach (object obj in parameters)
                        serialized.Append(SerializeObject(obj));
                }
                // DataContractJsonSerializer escapes slashes as \/; this turns them back into /
                // across the whole body, string values included.
                postdata = serialized.ToString().Replace("\\/", "/");
                if (!string.IsNullOrEmpty(postdata))
                {
                    var data = Encoding.UTF8.GetBytes(postdata);
                    request.ContentLength = data.Length;
                    var stream = request.GetRequestStream();
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }
                else
                    request.ContentLength = 0;


                // An HttpWebRequest serves a single response, so each instance supports one
                // ConsumeServiceJson call.
                resp = (HttpWebResponse)request.GetResponse();
                resultJSON = new StreamReader(resp.GetResponseStream()).ReadToEnd();
                // Closing gives the connection back: open responses hold the host's few connections.
                resp.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public string MakeRequest()
        {
            // This local request shadows the field, so the flow ignores anything the constructors
            // set on request.
            var request = (HttpWebRequest)WebRequest.Create(this.Uri);

            request.Method = this.Method.ToString();
            request.ContentLength = 0;
            request.ContentType = this.ContentType;
            request.KeepAlive = true;
            request.Credentials = CredentialCache.DefaultCredentials;

            // Only POST sends PostData; any other method goes out with ContentLength 0 even when
            // PostData is set.
            if (!string.IsNullOrEmpty(PostData) && Method == RestMethod.POST)
            {
                var bytes = Encoding.UTF8.GetBytes(PostData);

                request.ContentLength = bytes.Length;

                using (var writeStream = request.GetRequestStream())
                {
                    writeStream.Write(bytes, 0, bytes.Length);
                }
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var responseValue = string.Empty;

                // GetResponse already throws WebException for error statuses, so this check turns
                // the remaining non-200 codes, such as 201 or 204, into ApplicationException.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var message = String.Format("Request failed. Received HTTP {0}", response.StatusCode);
                    throw new ApplicationException(message);
                }

                // grab the response
                using (var responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                        using (var reader = new StreamReader(responseStream))
                        {
                            responseValue = reader.ReadToEnd();
                        }
                }

                return responseValue;
            }
        }
        public string stringResult()
        {
            return resultJSON;
        }
        private string SerializeObject<T>(T obj)
        {
            System.Text.StringBuilder serialized = new StringBuilder();
            using (MemoryStream ms = new MemoryStream())
            {
                // Uses the runtime type, so a derived object serializes with its own members; a
                // null argument throws NullReferenceException.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(obj.GetType());
                ser.WriteObject(ms, obj);
                // GetBuffer returns the whole internal buffer, which can be longer than the data
                // written, so only ms.Length bytes are decoded.
                serialized.Append(Encoding.UTF8.GetString(ms.GetBuffer(),0,System.Convert.ToInt32(ms.Length)));                
            }
            return serialized.ToString();
        }
        /// <summary>
        /// Parses the text kept by the last ConsumeServiceJson call; before any call it is the
        /// empty string.
        /// </summary>
        public T DeserializeJson<T>()
        {
            return JsonConvert.DeserializeObject<T>(resultJSON);
        }


    }
}
