using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.TestMonitor.Http
{
    /// <summary>
    /// Gets or Sets ResultField
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResultField
    {

        /// <summary>
        /// Enum Id for value: ID
        /// </summary>
        [EnumMember(Value = "ID")]
        Id = 0,

        /// <summary>
        /// Enum Status for value: STATUS
        /// </summary>
        [EnumMember(Value = "STATUS")]
        Status = 1,

        /// <summary>
        /// Enum StartedAt for value: STARTED_AT
        /// </summary>
        [EnumMember(Value = "STARTED_AT")]
        StartedAt = 2,

        /// <summary>
        /// Enum UpdatedAt for value: UPDATED_AT
        /// </summary>
        [EnumMember(Value = "UPDATED_AT")]
        UpdatedAt = 3,

        /// <summary>
        /// Enum ProgramName for value: PROGRAM_NAME
        /// </summary>
        [EnumMember(Value = "PROGRAM_NAME")]
        ProgramName = 4,

        /// <summary>
        /// Enum SystemId for value: SYSTEM_ID
        /// </summary>
        [EnumMember(Value = "SYSTEM_ID")]
        SystemId = 5,

        /// <summary>
        /// Enum HostName for value: HOST_NAME
        /// </summary>
        [EnumMember(Value = "HOST_NAME")]
        HostName = 6,

        /// <summary>
        /// Enum Operator for value: OPERATOR
        /// </summary>
        [EnumMember(Value = "OPERATOR")]
        Operator = 7,

        /// <summary>
        /// Enum SerialNumber for value: SERIAL_NUMBER
        /// </summary>
        [EnumMember(Value = "SERIAL_NUMBER")]
        SerialNumber = 8,

        /// <summary>
        /// Enum Product for value: PRODUCT
        /// </summary>
        [EnumMember(Value = "PRODUCT")]
        Product = 9,

        /// <summary>
        /// Enum TotalTimeInSeconds for value: TOTAL_TIME_IN_SECONDS
        /// </summary>
        [EnumMember(Value = "TOTAL_TIME_IN_SECONDS")]
        TotalTimeInSeconds = 10,

        /// <summary>
        /// Enum Keywords for value: KEYWORDS
        /// </summary>
        [EnumMember(Value = "KEYWORDS")]
        Keywords = 11,

        /// <summary>
        /// Enum Properties for value: PROPERTIES
        /// </summary>
        [EnumMember(Value = "PROPERTIES")]
        Properties = 12,

        /// <summary>
        /// Enum FileIds for value: FILE_IDS
        /// </summary>
        [EnumMember(Value = "FILE_IDS")]
        FileIds = 13,

        /// <summary>
        /// Enum StatusTypeSummary for value: STATUS_TYPE_SUMMARY
        /// </summary>
        [EnumMember(Value = "STATUS_TYPE_SUMMARY")]
        StatusTypeSummary = 14
    }
}
