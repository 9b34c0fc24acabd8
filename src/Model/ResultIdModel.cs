using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace NationalInstruments.Skyline.TestMonitor.Model
{
	/// <summary>
	/// The ResultModel so to hide everything but the _id property
	/// </summary>
	public class ResultIdModel : ITestDataObject
	{
		/// <summary>
		/// projection string used to exclude every field except the _id field when returning query results
		/// </summary>
		[BsonIgnore]
		public static readonly string ProjectionString = "{ _id: 1 }";

		/// <summary>
		/// Mongo unique object id
		/// </summary>
		[BsonId]
		[BsonRepresentation(BsonType.String)]
		public string Id { get; set; }

		/// <summary>
		/// initialize ResultModel with the databaseId
		/// </summary>
		/// <param name="id">value used to set the result ID</param>
		public ResultIdModel(string id)
		{
			// A null or empty id is replaced with a new GUID string, so every instance has a
			// non-empty id that is stored as the string _id.
			Id = (string.IsNullOrEmpty(id)) ? Guid.NewGuid().ToString() : id;
		}
	}
}
