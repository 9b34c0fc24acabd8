using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TestMonitor.Model.Utility
{
    /// <summary>
    /// Maps a custom product to its properties, read with the projection below.
    /// </summary>
    public class ProductConversionModel
    {
        /// <summary>
        /// Projection string used for querying ProductConversionModels in MongoDB.
        /// </summary>
        [BsonIgnore]
        public static readonly string ProjectionString = @"{ _id: 1, Product: 1, Properties: 1 }";

        /// <summary>
        /// Gets or sets the product conversion ID.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.String)]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the custom product.
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the product properties.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductConversionModel" /> class.
        /// </summary>
        /// <param name="id">Product conversion ID.</param>
        /// <param name="product">Custom product.</param>
        /// <param name="properties">Product properties.</param>
        public ProductConversionModel(string id, string product, Dictionary<string, string> properties)
        {
            // Unlike the other models, no GUID is generated, so a null or empty ID is stored as
            // given.
            Id = id;
            Product = product;
            // Properties is not defaulted and may be null.
            Properties = properties;
        }
    }
}
