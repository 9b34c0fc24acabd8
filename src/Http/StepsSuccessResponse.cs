using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// The data sent with the response scalar and/or step results.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class StepsSuccessResponse {
        /// <summary>
        /// Gets or Sets Steps
        /// </summary>
        [JsonProperty(PropertyName = "steps", Required = Required.Always)]
        public List<TestStepResponseObject> Steps { get; set; }
    }
}
