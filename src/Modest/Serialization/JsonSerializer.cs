/*
 * Serializes values with Json.NET's defaults, either to a string or into a stream, and forwards
 * string deserialization to JsonDeserializer.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Modest.Serialization
{
	/// <summary>
	/// Writes objects (anonymous ones and ExpandoObject included) as JSON.
	/// </summary>
	public static class JsonSerializer
	{
		public static string Serialize(object value)
		{
			return JsonConvert.SerializeObject(value);
		}

		public static void Serialize(this object value, Stream stream)
		{
			// Writes UTF-8 without a byte order mark; leaveOpen keeps the caller's stream open
			// after the writer is disposed.
			using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
				writer.Write(Serialize(value));
		}

		public static object Deserialize(this string json)
		{
			return JsonDeserializer.Deserialize(json);
		}
	}
}
