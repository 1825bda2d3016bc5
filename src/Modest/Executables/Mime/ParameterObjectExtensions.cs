/*
 * Turns the public properties of an IParameterObject into anonymous descriptors for display and
 * editing, and applies edited values back. ToDynamic reads each property through reflection, drops
 * properties marked non-browsable, and uses ValueToDynamic to turn each value and its type into a
 * plain value plus a type tag. LoadFromDynamic reads incoming objects with key, name, value and
 * type.name members, sets the parsed values on a clone, and gathers any parse errors. It loads the
 * clone into the original only when the clone's Error text is empty, and it returns either a
 * readable error sentence or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using Modest.Extensions;
using Modest.Modularity;

namespace Modest.Executables.Mime
{
	static class ParameterObjectExtensions
	{
		public static object[] ToDynamic(this IParameterObject obj)
		{
			var settings = obj.GetType().GetProperties().Select(prop => ToDynamic(obj, prop)).WhereNotNull().ToArray();
			// An object with no qualifying properties yields null, not an empty array.
			return settings.Length == 0 ? null : settings;
		}

		private static object ToDynamic(IParameterObject obj, PropertyInfo prop)
		{
			string name = null;
			string description = string.Empty;
			string category = string.Empty;

			// A false BrowsableAttribute returns null at once, which makes WhereNotNull in the
			// public overload drop the property.
			foreach (var attribute in prop.GetCustomAttributes(false)) {
				var browsableAttribute = attribute as BrowsableAttribute;
				if (browsableAttribute != null) {
					if (!browsableAttribute.Browsable) {
						return null;
					}
				} else {
					var displayNameAttribute = attribute as DisplayNameAttribute;
					if (displayNameAttribute != null) {
						name = displayNameAttribute.DisplayName;
					} else {
						var descriptionAttribute = attribute as DescriptionAttribute;
						if (descriptionAttribute != null) {
							description = descriptionAttribute.Description;
						} else {
							var categoryAttribute = attribute as CategoryAttribute;
							if (categoryAttribute != null) {
								category = categoryAttribute.Category;
							}
						}
					}
				}
			}

			var value = ValueToDynamic(prop.PropertyType, prop.GetValue(obj, null));

			return new {
				Name = prop.Name,
				DisplayName = name ?? prop.Name,
				Description = description,
				Category = category,
				Type = value.Item2,
				Value = value.Item1
			};
		}

		/// <summary>
		/// Item1 is the value to show and Item2 is a type descriptor. Nullable&lt;T&gt; is
		/// unwrapped and tagged with a prefix, so an int? property gives the tag "NullableInt32"
		/// and its value as a string.
		/// </summary>
		private static Pair<object, object> ValueToDynamic(Type type, object obj)
		{
			string prefix = string.Empty;
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) {
				prefix = "Nullable";
				type = type.GetGenericArguments()[0];
			}

			if (typeof(FileInfo).IsAssignableFrom(type)) {
				return Pair.Create<object, object>(obj == null ? null : ((FileInfo)obj).FullName, new { Type = prefix + "FileInfo" });
			}

			if (typeof(DirectoryInfo).IsAssignableFrom(type)) {
				return Pair.Create<object, object>(obj == null ? null : ((DirectoryInfo)obj).FullName, new { Type = prefix + "DirectoryInfo" });
			}

			if (typeof(bool).IsAssignableFrom(type)) {
				// Booleans become 1 or 0. LoadFromDynamic accepts "0" and "1" back.
				return Pair.Create<object, object>(obj == null ? null : (bool)obj ? (object)1 : (object)0, new { Type = prefix + "Boolean" });
			}

			if (type.IsEnum) {
				// Lists every enum member as a name and its UInt64 value, so the member can be
				// picked by number.
				var states = new List<dynamic>();
				foreach (var value in Enum.GetValues(type)) {
					dynamic v = new ExpandoObject();
					v.name = Enum.GetName(type, value);
					v.value = Convert.ToUInt64(value);
					states.Add(v);
				}

				return Pair.Create<object, object>(obj == null ? null : (object)Convert.ToUInt64(obj), new { Type = prefix + "Enum", States = states.ToArray() });
			}

			// fallback, string
			return Pair.Create<object, object>(obj == null ? null : obj.ToString(), new { Type = prefix + type.Name });
		}

		public static string LoadFromDynamic(this IParameterObject paramObj, object[] settings)
		{
			string result = string.Empty;
			// Values are set on a clone, so a failed validation leaves paramObj untouched.
			var obj = (IParameterObject)paramObj.Clone();

			foreach (dynamic v in settings) {
				// Null unless the value arrived as a string. Decimal values take their own
				// branches below.
				string value = v.value as string;
				object newValue = null;
				string error = null;

				if (v.type.name == "String") {
					string s = v.value;
					// An empty string becomes null.
					newValue = s == string.Empty ? null : s;
				} else if (v.type.name == "Int32") {
					if (v.value is decimal) {
						newValue = (int)v.value;
					} else {
						int i;
						if (int.TryParse(value, out i)) {
							newValue = i;
						} else {
							error = "invalid value {0}";
						}
					}
				} else if (v.type.name == "NullableInt32") {
					// A null or empty value leaves the property null and is not an error.
					if (v.value != null && (!(v.value is string) || ((string)v.value).Length != 0)) {
						if (v.value is decimal) {
							newValue = (int)v.value;
						} else {
							int i;
							if (int.TryParse(value, out i)) {
								newValue = i;
							} else {
								error = "invalid value {0}";
							}
						}
					}
				} else if (v.type.name == "Double") {
					if (v.value is decimal) {
						newValue = (double)v.value;
					} else {
						double d;
						if (double.TryParse(value, out d)) {
							newValue = d;
						} else {
							error = "invalid value {0}";
						}
					}
				} else if (v.type.name == "FileInfo") {
					value = v.value;
					if (string.IsNullOrEmpty(value)) {
						newValue = null;
					} else {
						try {
							newValue = new FileInfo(value);
						} catch {
							error = "invalid file name {0}";
						}
					}
				} else if (v.type.name == "DirectoryInfo") {
					value = v.value;
					if (string.IsNullOrEmpty(value)) {
						newValue = null;
					} else {
						try {
							newValue = new DirectoryInfo(value);
						} catch {
							error = "invalid folder name {0}";
						}
					}
				} else if (v.type.name == "Boolean") {
					if (v.value is decimal) {
						// Any nonzero decimal is true.
						newValue = v.value != (decimal)0;
					} else {
						if (v.value is bool) {
							newValue = (bool)v.value;
						} else {
							if (value == "0") {
								newValue = false;
							} else if (value == "1") {
								newValue = true;
							} else {
								bool f;
								if (bool.TryParse(value, out f)) {
									newValue = f;
								} else {
									error = "invalid value {0}";
								}
							}
						}
					}
				} else if (v.type.name == "Enum") {
					var type = obj.GetType();
					// The descriptor only says "Enum", so the real enum type comes from the
					// property named by key.
					var propertyType = type.GetProperty((string)v.key).PropertyType;

					if (v.value is decimal) {
						newValue = Enum.ToObject(propertyType, (ulong)v.value);
					} else {
						System.UInt64 number;
						if (!propertyType.IsEnum || !UInt64.TryParse(value, out number)) {
							throw new InvalidOperationException();
						}
						newValue = Enum.ToObject(propertyType, number);
					}
				} else {
					throw new NotImplementedException();
				}

				if (!string.IsNullOrEmpty(error)) {
					// Each failed setting adds a fragment. For example, "invalid value {0}" for a
					// setting named Width adds ", invalid value for \"Width\"". That property
					// keeps its previous value.
					result += ", " + string.Format(error, "for \"" + v.name + "\"");
				} else {
					obj.GetType().GetProperty(v.key).SetValue(obj, newValue, null);
				}
			}

			// Error is read after every setter has run, so it reports on the combined new state.
			string errors = obj.Error;
			if (string.IsNullOrEmpty(errors)) {
				paramObj.Load(obj);
			} else {
				// Object-level errors come first, with any trailing period removed so that one
				// period can end the whole message.
				result = ", " + (errors[errors.Length - 1] == '.' ? errors.Substring(0, errors.Length - 1) : errors) + result;
			}

			// Removes the leading ", ", capitalises the next letter and adds a period. For
			// example, ", invalid value for \"Width\"" becomes "Invalid value for \"Width\".".
			return string.IsNullOrEmpty(result) ? null : result.Substring(2, 1).ToUpper() + result.Substring(3) + ".";
		}
	}
}
