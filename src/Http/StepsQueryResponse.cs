using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// The paginated query results
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class StepsQueryResponse {
        /// <summary>
        /// The test step responses
        /// </summary>
        [JsonProperty(PropertyName = "steps", Required = Required.Always)]
        public List<TestStepResponseObject> Steps { get; set; }
        /// <summary>
        /// The total count of test steps that match the query.
        /// </summary>
        [JsonProperty(PropertyName = "totalCount", Required = Required.Always)]
        public int TotalCount { get; set; }
    }
}
