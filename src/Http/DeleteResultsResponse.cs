using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// The data sent when each requested test result is deleted
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class DeleteResultsResponse {
        /// <summary>
        /// Gets or Sets Ids
        /// </summary>
        [JsonProperty(PropertyName = "ids", Required = Required.Always)]
        public List<string> Ids { get; set; }
        /// <summary>
        /// Gets or Sets Failed
        /// </summary>
        [JsonProperty(PropertyName = "failed", Required = Required.Always)]
        public List<string> Failed { get; set; }
        /// <summary>
        /// Gets or Sets Error
        /// </summary>
        [JsonProperty(PropertyName = "error", Required = Required.Always)]
        public SkylineUtilities.WebServices.HttpError Error { get; set; }
    }
}
