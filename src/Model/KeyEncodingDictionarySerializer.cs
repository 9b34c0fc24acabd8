/*
 * Converts a string dictionary to and from a BSON document one entry at a time, passing every key
 * through Encode on writing and Decode on reading so that keys holding '.' or '$' become legal
 * field names and are restored when read. The nested KeyEncodingSerializer, exposed as
 * KeySerializer, applies the same encoding to a key handled on its own.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Bson.Serialization.Serializers;

namespace NationalInstruments.Skyline.TestMonitor.Model
{
	/// <summary>
	/// Serializes a Dictionary&lt;string, string&gt; as a document. MongoDB field names cannot hold '.'
	/// or '$', so they are written as '\uff0e' and '\uff04' and turned back on reading.
	/// </summary>
	public class KeyEncodingDictionarySerializer : SerializerBase<Dictionary<string, string>>, IBsonDictionarySerializer
	{
		private static readonly IBsonSerializer Strings = new StringSerializer();

		/// <summary>
		/// The Document representation is why keys must be encoded: each key becomes a field name.
		/// </summary>
		public DictionaryRepresentation DictionaryRepresentation => DictionaryRepresentation.Document;

		public IBsonSerializer KeySerializer { get; } = new KeyEncodingSerializer();

		public IBsonSerializer ValueSerializer => Strings;

		public override Dictionary<string, string> Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
		{
			var reader = context.Reader;
			// A BSON null gives a null dictionary, not an empty one, so a null value round-trips
			// through Serialize.
			if (reader.CurrentBsonType == BsonType.Null)
			{
				reader.ReadNull();
				return null;
			}

			var dictionary = new Dictionary<string, string>();
			reader.ReadStartDocument();
			while (reader.ReadBsonType() != BsonType.EndOfDocument)
			{
				// If a name repeats, the indexer keeps the later value instead of throwing; a
				// value that is neither null nor a string makes ReadString throw.
				var key = Decode(reader.ReadName(Utf8NameDecoder.Instance));
				if (reader.CurrentBsonType == BsonType.Null)
				{
					reader.ReadNull();
					dictionary[key] = null;
				}
				else
				{
					dictionary[key] = reader.ReadString();
				}
			}
			reader.ReadEndDocument();
			return dictionary;
		}

		public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, Dictionary<string, string> value)
		{
			var writer = context.Writer;
			if (value == null)
			{
				writer.WriteNull();
				return;
			}

			writer.WriteStartDocument();
			foreach (var pair in value)
			{
				writer.WriteName(Encode(pair.Key));
				if (pair.Value == null)
				{
					writer.WriteNull();
				}
				else
				{
					writer.WriteString(pair.Value);
				}
			}
			writer.WriteEndDocument();
		}

		private static string Encode(string key) => key.Replace(".", "\uff0e").Replace("$", "\uff04");

		private static string Decode(string key) => key.Replace("\uff0e", ".").Replace("\uff04", "$");

		/// <summary>
		/// Writes a key as the field name it is stored under.
		/// </summary>
		private class KeyEncodingSerializer : SerializerBase<string>
		{
			/// <summary>
			/// Writes a lone key as a BSON string value, encoded the same way as the field names,
			/// and decodes it on reading.
			/// </summary>
			public override string Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args) => Decode(context.Reader.ReadString());

			public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, string value) => context.Writer.WriteString(Encode(value));
		}
	}
}
