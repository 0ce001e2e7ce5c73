/*
 * A serializable data contract record describing an index: status, names, timestamps, row count,
 * auto-download percentage and file size.
 */
using System;
using System.Runtime.Serialization;

namespace CFDStamp.Implement
{
    [DataContract(Name = "InformationList")]
    public class InformationList : IExtensibleDataObject
    {
        /// <summary>
        /// Holds members from incoming data that this contract does not declare, so they survive a
        /// round trip.
        /// </summary>
        private ExtensionDataObject extensionDataField;

        /// <summary>
        /// EmitDefaultValue false leaves a member out when it holds its default, such as null, 0 or
        /// DateTime.MinValue.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string StatusIndex
        {
            get;set;
        }

        [DataMember(EmitDefaultValue = false)]
        public string IndexName
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false)]
        public string IndexAlias
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false)]
        public DateTime TimeStamp
        {
            get; set;
        }
        /// <summary>
        /// The attribute sits above a blank line but still applies to InfomationUpdate below it.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]

        public string InfomationUpdate
        {
            get; set;
        }
        [DataMember(EmitDefaultValue = false)]

        public DateTime DateLasRecord
        {
            get;set;
        }
        [DataMember(EmitDefaultValue = false)]

        public Int64 TotalRows
        {
            get;set;
        }

        [DataMember(EmitDefaultValue = false)]
        public Int64 PorcentAutoDownload
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false)]
        public Int64 SizeFile
        {
            get; set;
        }

        /// <summary>
        /// Implements IExtensibleDataObject so the serializer can store and restore unknown members
        /// here.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }
    }
}
