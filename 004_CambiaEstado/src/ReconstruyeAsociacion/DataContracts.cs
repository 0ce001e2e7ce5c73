/*
 * Shapes for the JSON replies of the REST calls in Globales: ResultStorageType carries the
 * company's provider, ResultString wraps the encrypted test payload, and ConnectionData is what
 * that payload turns into once decrypted. Property names serve as the JSON keys.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ReconstruyeAsociacion
{
    /// <summary>
    /// One entry of ResultStorageType.spacehdmb; size is kept as text.
    /// </summary>
    [DataContract]
    public class Spacehdmb
    {
        [DataMember]
        public string storage { get; set; }
        [DataMember]
        public string size { get; set; }
    }

    [DataContract]
    public class ResultStorageType
    {
        [DataMember]
        public string guid { get; set; }
        [DataMember]
        public string addversion { get; set; }
        [DataMember]
        public string provider { get; set; }
        [DataMember]
        public string providerversion { get; set; }
        [DataMember]
        public List<Spacehdmb> spacehdmb { get; set; }
    }

    [DataContract]
    public class ResultString
    {
        [DataMember]
        public string test { get; set; }
        [DataMember]
        public string action { get; set; }
    }

    [DataContract]
    public class ConnectionData
    {
        [DataMember]
        public string server { get; set; }
        [DataMember]
        public string user { get; set; }
        [DataMember]
        public string pwd { get; set; }
    }
}
