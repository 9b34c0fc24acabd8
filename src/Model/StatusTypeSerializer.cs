using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using NationalInstruments.Skyline.SkylineMessageLibrary.TestMonitorMessages;
using NationalInstruments.Skyline.TestMonitor.Extensions;

namespace NationalInstruments.Skyline.TestMonitor.Model
{
	/// <summary>
	/// Serializes a StatusType to it's string key
	/// </summary>
	public class StatusTypeSerializer : SerializerBase<StatusType>
	{
		/// <summary>
		/// deserializes into the corresponding StatusType from a string key
		/// </summary>
		public override StatusType Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
		{
			// The status is stored as a string key, not an enum number, so a BSON value that is
			// not a string fails here. Changing a key mapping would make existing documents
			// unreadable.
			return context.Reader.ReadString().FromStringKeyStatusType();
		}

		/// <summary>
		/// serializes a StatusType into the corresponding string key
		/// </summary>
		public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, StatusType value)
		{
			// The key written here must match what FromStringKeyStatusType accepts, so values can
			// be read back.
			context.Writer.WriteString(value.ToStringKeyStatusType());
		}
	}
}
