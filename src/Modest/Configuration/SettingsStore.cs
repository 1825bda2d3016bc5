using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Modest.Configuration
{
	/// <summary>
	/// Key-value settings of one program, kept in a JSON file under the user's local application
	/// data folder. Values keep their type (int, bool or string); the file is read on construction
	/// and written on Dispose.
	/// </summary>
	public class SettingsStore : IDisposable
	{
		private readonly string fileName;
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public SettingsStore(string company, string product)
		{
			fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), company, product + ".config.json");
			if (!File.Exists(fileName))
				return;

			foreach (var property in JObject.Parse(File.ReadAllText(fileName)).Properties())
			{
				switch (property.Value.Type)
				{
					case JTokenType.Integer:
						values[property.Name] = (int)property.Value;
						break;
					case JTokenType.Boolean:
						values[property.Name] = (bool)property.Value;
						break;
					case JTokenType.String:
						values[property.Name] = (string)property.Value;
						break;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value; an unknown key reads as null.
		/// </summary>
		public object this[string key]
		{
			get
			{
				lock (values)
					return values.TryGetValue(key, out var value) ? value : null;
			}
			set
			{
				lock (values)
					values[key] = value;
			}
		}

		/// <summary>
		/// Gives key its value unless it has one already.
		/// </summary>
		protected void SetDefault(string key, object value)
		{
			if (this[key] == null)
				this[key] = value;
		}

		public void Dispose()
		{
			var json = new JObject();
			lock (values)
				foreach (var pair in values)
					json[pair.Key] = pair.Value == null ? JValue.CreateNull() : JToken.FromObject(pair.Value);
			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			File.WriteAllText(fileName, json.ToString());
		}
	}
}
