/*
 * Defines validation result categories serialized by data contract, and string constants for
 * reception codes in dotted major.minor form.
 */
using System.Runtime.Serialization;
using DSLCommon.CFDI;

namespace CFDStamp.Implement.Validation
{
    /// <summary>
    /// The Name fixes the contract name, and EnumMember makes each member serialize by its name, so
    /// renaming a member changes the wire value.
    /// </summary>
    [DataContract(Name = "TypeValidationResult")]
    public enum TypeValidationResult
    {
        [EnumMember]
        Error,
        [EnumMember]
        Warning,
        [EnumMember]
        OK,
        [EnumMember]
        NA,
        [EnumMember]
        Corrupto
    }

    /// <summary>
    /// Kept as strings: as decimals "4.10" would equal "4.1", but as strings they stay distinct.
    /// </summary>
    public static class ValidRecepCodes
    {
        public const string Code_1_1 = "1.1";
        public const string Code_1_2 = "1.2";
        public const string Code_1_3 = "1.3";
        public const string Code_1_4 = "1.4";

        public const string Code_7_1 = "7.1";

        public const string Code_2_1 = "2.1";
        public const string Code_2_2 = "2.2";
        public const string Code_2_3 = "2.3";
        public const string Code_2_4 = "2.4";
        public const string Code_2_5 = "2.5";
        public const string Code_2_6 = "2.6";
        public const string Code_2_8 = "2.8";
        public const string Code_2_9 = "2.9";

        /// <summary>
        /// Declaration order is only textual; each constant's value comes from its literal.
        /// </summary>
        public const string Code_2_7 = "2.7";
        public const string Code_3_1 = "3.1";

        public const string Code_4_1 = "4.1";
        public const string Code_4_2 = "4.2";
        public const string Code_4_3 = "4.3";
        public const string Code_4_4 = "4.4";
        public const string Code_4_5 = "4.5";
        public const string Code_4_6 = "4.6";
        public const string Code_4_7 = "4.7";
        public const string Code_4_8 = "4.8";
        public const string Code_4_9 = "4.9";
        public const string Code_4_10 = "4.10";

        public const string Code_5_1 = "5.1";
        public const string Code_5_2 = "5.2";

        public const string Code_6_1 = "6.1";
    }
}
