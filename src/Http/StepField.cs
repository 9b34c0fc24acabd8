using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.TestMonitor.Http
{
    /// <summary>
    /// Gets or Sets StepField
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum StepField
    {

        /// <summary>
        /// Enum Name for value: NAME
        /// </summary>
        [EnumMember(Value = "NAME")]
        Name = 0,

        /// <summary>
        /// Enum StepType for value: STEP_TYPE
        /// </summary>
        [EnumMember(Value = "STEP_TYPE")]
        StepType = 1,

        /// <summary>
        /// Enum Id for value: ID
        /// </summary>
        [EnumMember(Value = "ID")]
        Id = 2,

        /// <summary>
        /// Enum StepId for value: STEP_ID
        /// </summary>
        [EnumMember(Value = "STEP_ID")]
        StepId = 3,

        /// <summary>
        /// Enum ParentId for value: PARENT_ID
        /// </summary>
        [EnumMember(Value = "PARENT_ID")]
        ParentId = 4,

        /// <summary>
        /// Enum ResultId for value: RESULT_ID
        /// </summary>
        [EnumMember(Value = "RESULT_ID")]
        ResultId = 5,

        /// <summary>
        /// Enum Path for value: PATH
        /// </summary>
        [EnumMember(Value = "PATH")]
        Path = 6,

        /// <summary>
        /// Enum PathIds for value: PATH_IDS
        /// </summary>
        [EnumMember(Value = "PATH_IDS")]
        PathIds = 7,

        /// <summary>
        /// Enum Status for value: STATUS
        /// </summary>
        [EnumMember(Value = "STATUS")]
        Status = 8,

        /// <summary>
        /// Enum TotalTimeInSeconds for value: TOTAL_TIME_IN_SECONDS
        /// </summary>
        [EnumMember(Value = "TOTAL_TIME_IN_SECONDS")]
        TotalTimeInSeconds = 9,

        /// <summary>
        /// Enum StartedAt for value: STARTED_AT
        /// </summary>
        [EnumMember(Value = "STARTED_AT")]
        StartedAt = 10,

        /// <summary>
        /// Enum UpdatedAt for value: UPDATED_AT
        /// </summary>
        [EnumMember(Value = "UPDATED_AT")]
        UpdatedAt = 11,

        /// <summary>
        /// Enum DataModel for value: DATA_MODEL
        /// </summary>
        [EnumMember(Value = "DATA_MODEL")]
        DataModel = 12,

        /// <summary>
        /// Enum Data for value: DATA
        /// </summary>
        [EnumMember(Value = "DATA")]
        Data = 13
    }
}
