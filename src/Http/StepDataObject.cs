using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// Display data for steps.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class StepDataObject {
        /// <summary>
        /// HTML string formatted data to be displayed as an entire unit.
        /// </summary>
        [JsonProperty(PropertyName = "text")]
        public string Text { get; set; }
        /// <summary>
        /// Key value pairs of data to be displayed in some form of table structure. Each dictionary represents one row and is keyed by the columns to be displayed.
        /// </summary>
        [JsonProperty(PropertyName = "parameters")]
        public List<Dictionary<string,string>> Parameters { get; set; }
    }
}
