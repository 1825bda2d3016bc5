/*
 * Parses JSON with Json.NET, reading floating-point numbers as decimal and leaving date-like
 * strings as strings. An instance wraps one JSON object and reads its members by name, and
 * GetDeserializer descends into a nested object. Deserialize instead converts a whole document
 * recursively through ToValue.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modest.Serialization
{
	/// <summary>
	/// Reads the members of a JSON object, and turns JSON into plain values: ExpandoObject for
	/// objects, object[] for arrays, decimal for numbers, string, bool or null.
	/// </summary>
	public sealed class JsonDeserializer
	{
		private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None };

		private readonly JObject json;

		private JsonDeserializer(JObject json)
		{
			this.json = json;
		}

		public static JsonDeserializer GetDeserializerFor(string json)
		{
			// A document that parses to null becomes an empty object, so member lookups find
			// nothing.
			return new JsonDeserializer(JsonConvert.DeserializeObject<JObject>(json, Settings) ?? new JObject());
		}

		public bool HasValue(string name)
		{
			// An explicit JSON null counts as no value, the same as an absent member.
			return json.TryGetValue(name, out var token) && token.Type != JTokenType.Null && token.Type != JTokenType.Undefined;
		}

		public string GetString(string name)
		{
			return HasValue(name) ? (string)json[name] : null;
		}

		public int GetInt32(string name)
		{
			return (int)json[name];
		}

		public object GetValue(string name, Type type)
		{
			return HasValue(name) ? json[name].ToObject(type) : null;
		}

		public JsonDeserializer GetDeserializer(string name)
		{
			// The member must hold a JSON object for the cast to succeed.
			return new JsonDeserializer((JObject)json[name]);
		}

		public static object Deserialize(string json)
		{
			return ToValue(JsonConvert.DeserializeObject<JToken>(json, Settings));
		}

		private static object ToValue(JToken token)
		{
			// A null token falls through to the default case and yields null.
			switch (token?.Type)
			{
				case JTokenType.Object:
					IDictionary<string, object> expando = new ExpandoObject();
					foreach (var property in ((JObject)token).Properties())
						expando[property.Name] = ToValue(property.Value);
					return expando;
				case JTokenType.Array:
					return token.Select(ToValue).ToArray();
				case JTokenType.Integer:
				case JTokenType.Float:
					// Integers and floats both become decimal: 3 gives 3m and 2.5 gives 2.5m.
					return (decimal)token;
				case JTokenType.String:
				case JTokenType.Boolean:
					return ((JValue)token).Value;
				default:
					return null;
			}
		}
	}
}
