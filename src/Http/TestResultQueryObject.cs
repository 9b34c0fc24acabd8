using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TestMonitor.Http {
    /// <summary>
    /// Fields to use for querying test results. Any query that is not found will be ignored.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public partial class TestResultQueryObject {
        /// <summary>
        /// If null queries for all IDs, otherwise filters result by the matching IDs.
        /// </summary>
        [JsonProperty(PropertyName = "ids")]
        public List<string> Ids { get; set; }
        /// <summary>
        /// If null queries for all program names, otherwise filters result by the provided program names.
        /// </summary>
        [JsonProperty(PropertyName = "programNames")]
        public List<string> ProgramNames { get; set; }
        /// <summary>
        /// If null queries for all operators, otherwise filters result by the provided operators.
        /// </summary>
        [JsonProperty(PropertyName = "operators")]
        public List<string> Operators { get; set; }
        /// <summary>
        /// If null queries for all serial numbers, otherwise filters result by the provided serial numbers.
        /// </summary>
        [JsonProperty(PropertyName = "serialNumbers")]
        public List<string> SerialNumbers { get; set; }
        /// <summary>
        /// If null queries for all products, otherwise filters result by the provided product.
        /// </summary>
        [JsonProperty(PropertyName = "products")]
        public List<string> Products { get; set; }
        /// <summary>
        /// If null queries for all system IDs, otherwise filters result by the provided system IDs.
        /// </summary>
        [JsonProperty(PropertyName = "systemIds")]
        public List<string> SystemIds { get; set; }
        /// <summary>
        /// If null queries for all host names, otherwise filters result by the provided host names.
        /// </summary>
        [JsonProperty(PropertyName = "hostNames")]
        public List<string> HostNames { get; set; }
        /// <summary>
        /// If null queries for all keywords, otherwise filters result by the matching the provided keywords.
        /// </summary>
        [JsonProperty(PropertyName = "keywords")]
        public List<string> Keywords { get; set; }
        /// <summary>
        /// If null queries for all keyed property-value collections, otherwise filters result by the provided key-value collection.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public Dictionary<string, string> Properties { get; set; }
        /// <summary>
        /// If null queries for all time predicates, otherwise filters result by the provided time predicates as a logical conjunction (and all conditions).
        /// </summary>
        [JsonProperty(PropertyName = "updatedAtQuery")]
        public List<TimeQueryObject> UpdatedAtQuery { get; set; }
        /// <summary>
        /// If null queries for all time predicates, otherwise filters result by the provided time predicates as a logical conjunction (and all conditions).
        /// </summary>
        [JsonProperty(PropertyName = "startedAtQuery")]
        public List<TimeQueryObject> StartedAtQuery { get; set; }
        /// <summary>
        /// If null queries for all relative time predicates, otherwise filters result by the provided relative time predicates.
        /// </summary>
        [JsonProperty(PropertyName = "updatedWithin")]
        public RelativeTimeQueryObject UpdatedWithin { get; set; }
        /// <summary>
        /// If null queries for all relative time predicates, otherwise filters result by the provided relative time predicates.
        /// </summary>
        [JsonProperty(PropertyName = "startedWithin")]
        public RelativeTimeQueryObject StartedWithin { get; set; }
        /// <summary>
        /// If null queries for all file IDs, otherwise filters step results by the provided File IDs.
        /// </summary>
        [JsonProperty(PropertyName = "fileIds")]
        public List<string> FileIds { get; set; }
        /// <summary>
        /// If null queries for all status types, otherwise filters result by the provided status types.
        /// </summary>
        [JsonProperty(PropertyName = "statuses")]
        public List<StatusObject> Statuses { get; set; }
        /// <summary>
        /// Gets or Sets SortBy
        /// </summary>
        [JsonProperty(PropertyName = "sortBy")]
        public List<ResultSortDefinitionObject> SortBy { get; set; }
    }
}
