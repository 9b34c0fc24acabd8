using System;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// The data sent back when sending a GET /
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class RootEndpointResponse {
        /// <summary>
        /// Gets or Sets V1
        /// </summary>
        [JsonProperty(PropertyName = "v1")]
        public V1Operations V1 { get; set; }
        /// <summary>
        /// The web services version
        /// </summary>
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }
    }
}
