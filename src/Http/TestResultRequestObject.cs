using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;
using System.ComponentModel;
using nSLMessages = NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// Data used to create a new test result or to update an existing test result
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class TestResultRequestObject {
        /// <summary>
        /// The name of the test program associated with the test result
        /// </summary>
        [JsonProperty(PropertyName = "programName")]
        public string ProgramName { get; set; }
        /// <summary>
        /// Gets or Sets Status
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public StatusObject Status { get; set; }
        /// <summary>
        /// A system-provided identifier for a system under test
        /// </summary>
        [JsonProperty(PropertyName = "systemId")]
        public string SystemId { get; set; }
        /// <summary>
        /// The host name of the system where the test ran
        /// </summary>
        [JsonProperty(PropertyName = "hostName")]
        public string HostName { get; set; }
        /// <summary>
        /// Arbitrary key-value list of strings. Useful for specifying configuration such as temperature and voltage.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public Dictionary<string, string> Properties { get; set; }
        /// <summary>
        /// Searchable keywords
        /// </summary>
        [JsonProperty(PropertyName = "keywords")]
        public List<string> Keywords { get; set; }
        /// <summary>
        /// The serial number of the part being tested
        /// </summary>
        [JsonProperty(PropertyName = "serialNumber")]
        public string SerialNumber { get; set; }
        /// <summary>
        /// Gets or Sets Operator
        /// </summary>
        [JsonProperty(PropertyName = "operator")]
        public string Operator { get; set; }
        /// <summary>
        /// The part number of the product being tested
        /// </summary>
        [JsonProperty(PropertyName = "product")]
        public string Product { get; set; }
        /// <summary>
        /// IDs for any files that should be linked with the test result
        /// </summary>
        [JsonProperty(PropertyName = "fileIds")]
        public List<string> FileIds { get; set; }
        /// <summary>
        /// Gets or Sets StartedAt
        /// </summary>
        [JsonProperty(PropertyName = "startedAt")]
        public DateTime? StartedAt { get; set; }
        /// <summary>
        /// Gets or Sets TotalTimeInSeconds
        /// </summary>
        [DefaultValue(0.0)]
        [JsonProperty(PropertyName = "totalTimeInSeconds", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public double TotalTimeInSeconds { get; set; }

        /// <summary>
        /// TestResultRequestObject Constructor
        /// </summary>
        public TestResultRequestObject() { }

        /// <summary>
        /// Converts the data from AMQP world into the HTTP world
        /// </summary>
        public TestResultRequestObject(nSLMessages.ResultCreateRequest resultCreateRequest)
        {
            this.Status = new StatusObject
            {
                StatusType = StatusObject.ToStatusTypeEnum(resultCreateRequest.Status?.StatusType),
                StatusName = resultCreateRequest.Status?.StatusName
            };
            this.StartedAt = resultCreateRequest.StartedAt == DateTime.MinValue ? (DateTime?) null : resultCreateRequest.StartedAt;
            this.ProgramName = resultCreateRequest.ProgramName;
            this.SystemId = resultCreateRequest.SystemId;
            this.HostName = resultCreateRequest.HostName;
            this.Operator = resultCreateRequest.Operator;
            this.SerialNumber = resultCreateRequest.SerialNumber;
            this.Product = resultCreateRequest.Product;
            this.TotalTimeInSeconds = resultCreateRequest.TotalTimeInSeconds;
            this.Keywords = resultCreateRequest.Keywords;
            this.Properties = resultCreateRequest.Properties;
            this.FileIds = resultCreateRequest.FileIds;
        }

        /// <summary>
        /// TestResultRequestObject Constructor
        /// </summary>
        public TestResultRequestObject(nSLMessages.ResultUpdateRequest resultUpdateRequest)
        {
            this.FileIds = resultUpdateRequest.FileIds;
            this.Keywords = resultUpdateRequest.Keywords;
            this.Operator = resultUpdateRequest.Operator;
            this.ProgramName = resultUpdateRequest.ProgramName;
            this.Properties = resultUpdateRequest.Properties;
            this.SerialNumber = resultUpdateRequest.SerialNumber;
            this.Product = resultUpdateRequest.Product;
            this.StartedAt = resultUpdateRequest.StartedAt == DateTime.MinValue ? (DateTime?) null : resultUpdateRequest.StartedAt;
            this.Status = new StatusObject
            {
                StatusType = StatusObject.ToStatusTypeEnum(resultUpdateRequest.Status?.StatusType),
                StatusName = resultUpdateRequest.Status?.StatusName
            };
            this.SystemId = resultUpdateRequest.SystemId;
            this.HostName = resultUpdateRequest.HostName;
            this.TotalTimeInSeconds = resultUpdateRequest.TotalTimeInSeconds;
        }

        /// <summary>
        /// Converts this HTTP request object into an instance of ResultCreateRequest
        /// </summary>
        public nSLMessages.ResultCreateRequest ToResultCreateRequest()
        {
            return new nSLMessages.ResultCreateRequest
            {
                Status = this.Status?.ToStatus(),
                StartedAt = this.StartedAt.GetValueOrDefault(DateTime.MinValue),
                ProgramName = this.ProgramName,
                SystemId = this.SystemId,
                HostName = this.HostName,
                Operator = this.Operator,
                SerialNumber = this.SerialNumber,
                Product = this.Product,
                TotalTimeInSeconds = this.TotalTimeInSeconds,
                Keywords = this.Keywords,
                Properties = this.Properties,
                FileIds = this.FileIds,
            };
        }
    }
}
