/*
 * Data contract carrying one queue's percentage, identifier, message, status and request count;
 * ProgressProvider serializes it to strings for caching.
 */
using System.Runtime.Serialization;

namespace CFDStamp.Utilities
{
    [DataContract]
    public class QueueProgress
    {
        [DataMember]
        public int Percentage { get; set; }

        [DataMember]
        public string GuidQueue { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public StatusQueue Status { get; set; }

        [DataMember]
        public int NumberOfRequests { get; set; }
    }
}
