using Modest.Serialization;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Modest.Executables.Mime
{
	/// <summary>
	/// Provides a simple web server with an AJAX interface.
	/// </summary>
	internal class WebServer
	{
		/// <summary>
		/// Internal HTTP listener.
		/// </summary>
		private readonly HttpListener listener;

		/// <summary>
		/// The port the connections are served on.
		/// </summary>
		private readonly int port;

		/// <summary>
		/// The object to invoke AJAX calls on.
		/// </summary>
		private readonly object ajaxObject;

		/// <summary>
		/// Whether to stop the server.
		/// </summary>
		private volatile bool stop;

		/// <summary>
		/// Object for locking.
		/// </summary>
		private Object lockObj = new Object();
		
		/// <summary>
		/// Initializes a new instance of the WebServer class.
		/// </summary>
		/// <param name="port">The port to serve on. Must be between 1024 and 65535.</param>
		/// <param name="ajaxObject">The object to invoke AJAX calls on. May be <c>null</c>.</param>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		public WebServer(int port, object ajaxObject)
		{
			if (port < 1024 || port > 65535) throw new ArgumentOutOfRangeException("port");

			this.port = port;
			this.ajaxObject = ajaxObject;

			this.listener = new HttpListener();
			// The prefix ends in "/" as HttpListener requires, and it binds to localhost only.
			this.listener.Prefixes.Add(this.DefaultUrl);
		}

		/// <summary>
		/// Initializes a new instance of the WebServer class using a port chosen randomly at runtime.
		/// </summary>
		/// <param name="ajaxObject">The object to invoke AJAX calls on. May be <c>null</c>.</param>
		public WebServer(object ajaxObject) : this(GetRandomUnusedPort(), ajaxObject) { }
		
		/// <summary>
		/// Starts the web server.
		/// </summary>
		public void Start()
		{
			this.listener.Start();
			// Resetting the flag lets the server be started again after Stop.
			this.stop = false;

			Thread listenerThread = new Thread(this.HandleRequest);
			listenerThread.Start();
		}

		/// <summary>
		/// Stops the web server.
		/// </summary>
		public void Stop()
		{
			// The flag is set before the listener stops, so the loop sees it once GetContext
			// throws.
			this.stop = true;
			this.listener.Stop();
		}

		/// <summary>
		/// Handles a request via the internal HTTP listener.
		/// </summary>
		private void HandleRequest()
		{
			// Requests are served one at a time on this single thread, so a slow AJAX call delays
			// every other request.
			while (!this.stop)
			{
				HttpListenerContext context;
				try
				{
					// Stop makes a blocked GetContext throw, which is what ends this loop. An
					// exception anywhere else in the loop body also ends the thread.
					context = this.listener.GetContext();
				}
				catch
				{
					// server has been stopped
					break;
				}
				HttpListenerRequest request = context.Request;

				// parse request

				string path = request.Url.AbsolutePath;

				// Paths of "/" or shorter get the main page. The ".json.ajax" test must come
				// before ".ajax", because every ".json.ajax" path also ends in ".ajax". The
				// substring drops the slash and suffix: "/getState.json.ajax" has length 19, minus
				// 11 gives 8 characters, "getState".
				if (path.Length <= 1 || path[0] != '/')
				{
					// serve main page
					ServeResource(context.Response, "/MainPage.template.html");
				}
				else if (path.EndsWith(".json.ajax"))
				{
					// serve AJAX request
					ServeAjax(context.Response, path.Substring(1, path.Length - "/.json.ajax".Length), this.ParseRequestParameters(request, true));
				}
				else if (path.EndsWith(".ajax"))
				{
					// serve AJAX request
					ServeAjax(context.Response, path.Substring(1, path.Length - "/.ajax".Length), this.ParseRequestParameters(request));
				}
				else
				{
					// serve other resource file
					ServeResource(context.Response, path);
				}

				// close response

				try
				{
					context.Response.Close();
				}
				catch { }
			}
		}

		/// <summary>
		/// Parses the request parameters into a string dictionary.
		/// </summary>
		/// <param name="request">The request to get the parameters from.</param>
		/// <param name="jsonParameters">Whether to detect parameters formatted as JSON.</param>
		private Dictionary<string, object> ParseRequestParameters(HttpListenerRequest request, Boolean jsonParameters = false)
		{
			// Only form-encoded bodies are read. Query-string parameters are ignored, so other
			// requests yield an empty dictionary and match only parameterless methods.
			var parameters = new Dictionary<string, object>();

			if (request.ContentType != null && request.ContentType.StartsWith("application/x-www-form-urlencoded"))
			{
				// request is sent by an AJAX call

				String post;
				using (StreamReader sr = new StreamReader(request.InputStream, request.ContentEncoding))
				{
					// The leading "&" lets the first pair match, since the pattern requires "?" or
					// "&" before each name.
					post = "&" + sr.ReadToEnd();
				}

				// Pairs without "=" are skipped, and a value stops at the next "&", "=" or "#".
				foreach (Match match in Regex.Matches(post, @"[\?&](([^&=]+)=([^&=#]*))", RegexOptions.Compiled))
				{
					// "+" is turned into a space before unescaping, so an encoded "%2B" still ends
					// up as a literal plus.
					var name = Uri.UnescapeDataString(match.Groups[2].Value.Replace('+', ' '));
					var value = Uri.UnescapeDataString(match.Groups[3].Value.Replace('+', ' '));

					if (jsonParameters && value.Length > 0 && (value[0] == '{' || value[0] == '['))
					{
						// parse generic object of arbitrary depth
						parameters[name] = value.Deserialize();
					}
					else if (name.EndsWith("[]"))
					{
						// array handling
						name = name.Substring(0, name.Length - 2);
						// An earlier scalar or dictionary under the same name is replaced by a new
						// list rather than extended.
						if (parameters.ContainsKey(name) && parameters[name] is LinkedList<string>)
						{
							((LinkedList<string>)parameters[name]).AddLast(value);
						}
						else
						{
							var list = new LinkedList<string>();
							list.AddLast(value);
							parameters[name] = list;
						}
					}
					else if (name[name.Length - 1] == ']' && name.Contains('['))
					{
						// array dictionary handling (e.g. myArray[id])
						var fieldName = name.Substring(name.LastIndexOf('[') + 1, name.Length - name.LastIndexOf('[') - 2);
						// The field name comes from the last bracket pair: "myArray[id]" gives
						// field "id" under parameter "myArray".
						name = name.Substring(0, name.LastIndexOf('['));
						if (parameters.ContainsKey(name) && parameters[name] is IDictionary<string, object>)
						{
							((IDictionary<string, object>)parameters[name])[fieldName] = value;
						}
						else
						{
							// The ExpandoObject is used through IDictionary<string, object>, which
							// is also what the check above tests for.
							var dictionary = new ExpandoObject();
							((IDictionary<string, object>)dictionary)[fieldName] = value;
							parameters[name] = dictionary;
						}
					}
					else
					{
						// regular handling; a repeated field keeps its last value
						parameters[name] = value;
					}
				}
			}

			return parameters;
		}

		/// <summary>
		/// Handles an AJAX call.
		/// </summary>
		/// <param name="response">The response to answer the call on.</param>
		/// <param name="method">The method to call.</param>
		/// <param name="parameters">The parameters to pass to the method.</param>
		private void ServeAjax(HttpListenerResponse response, string method, Dictionary<string, object> parameters)
		{
			// Nothing is written here, so the caller closes an empty response.
			if (this.ajaxObject == null || String.IsNullOrWhiteSpace(method)) return;

			// try to find a matching method

			method = method.Trim();
			// The first letter is upper-cased, so "getState" matches a public method named
			// GetState.
			method = char.ToUpperInvariant(method[0]) + method.Substring(1);

			MethodInfo validMethod = null;
			object[] validValues = null;

			// Overloads are tried in reflection order, and the first one that fits wins.
			foreach (var m in this.ajaxObject.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
			{
				if (m.Name != method) continue;

				bool valid = true;

				LinkedList<object> invocationValues = new LinkedList<object>();
				foreach (var parameter in m.GetParameters())
				{
					if (!parameters.ContainsKey(parameter.Name))
					{
						valid = false;
						break;
					}
					else if (!parameter.ParameterType.IsAssignableFrom(parameters[parameter.Name].GetType()))
					{
						// try to convert parameter to target type
						object value;
						if (TryConvertValue(parameters[parameter.Name], parameter.ParameterType, out value))
						{
							invocationValues.AddLast(value);
						}
						else
						{
							valid = false;
							break;
						}
					}
					else
					{
						invocationValues.AddLast(parameters[parameter.Name]);
					}
				}

				// Dictionary keys are unique, so equal counts mean every supplied parameter was
				// consumed. An extra request field rules the method out.
				if (valid && invocationValues.Count == parameters.Count)
				{
					validMethod = m;
					validValues = invocationValues.ToArray();
					break;
				}
			}

			if (validMethod == null)
			{
				ServeJSON(response, new { success = false, message = "Ajax error: Method or property not found." });
				return;
			}
			
			// invoke method
			object result;
			try
			{
				result = validMethod.InvokeDirect(this.ajaxObject, validValues);
			}
			catch (NotImplementedException)
			{
				ServeJSON(response, new { success = false, message = "Ajax error: Method is not implemented." });
				return;
			}
			catch (Exception ex)
			{
				ServeJSON(response, new { success = false, message = "Ajax error: " + ex.Message });
				return;
			}
			// A null result leaves the body empty.
			if (result is byte[])
			{
				// return plain binary file
				ServeBytes(response, (byte[])result, "application/octet-stream");
			}
			else if (result != null)
			{
				// sent as JSON by default
				ServeJSON(response, result);
			}
		}

		/// <summary>
		/// Tries to convert a value to a specific target type.
		/// </summary>
		/// <param name="value">The value to convert.</param>
		/// <param name="targetType">The type to try converting the value to.</param>
		/// <param name="convertedValue">The converted value if succeeded; otherwise null.</param>
		/// <returns>True if succeeded, otherwise false.</returns>
		private static bool TryConvertValue(object value, Type targetType, out object convertedValue)
		{
			if (targetType.IsArray && value is IEnumerable<string>)
			{
				// call helper method to correctly convert elements of arrays
				convertedValue = typeof(WebServer).GetMethod("TryConvertEnumerableValue", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(targetType.GetElementType()).Invoke(null, new object[] { value });
				return (convertedValue != null);
			}
			else if (targetType == typeof(Guid) && value is String)
			{
				// System.Guid errornously allocates a "good" exception if it fails to parse
				Guid guid;
				if (Guid.TryParse(value as String, out guid))
				{
					convertedValue = guid;
					return true;
				}
				else
				{
					convertedValue = null;
					return false;
				}
			}
			else
			{
				// use implicit conversion provided by Convert class
				try
				{
					// ChangeType throws for unsupported types or bad formats; that is reported as
					// false.
					convertedValue = Convert.ChangeType(value, targetType);
					return true;
				}
				catch
				{
					convertedValue = null;
					return false;
				}
			}
		}

		/// <summary>
		/// Helper function to make arrays with specific element type.
		/// </summary>
		/// <typeparam name="T">Array element type.</typeparam>
		/// <param name="values">String enumerable.</param>
		/// <returns>An array of the specified type.</returns>
		private static T[] TryConvertEnumerableValue<T>(IEnumerable<string> values)
		{
			T[] arr = new T[4];
			int added = 0;
			foreach (string s in values)
			{
				T v;
				try
				{
					v = (T)Convert.ChangeType(s, typeof(T));
				}
				catch
				{
					// One element that fails to convert fails the whole array.
					return null;
				}
				// arr is passed by ref and may be replaced. added counts the stored elements, and
				// the final resize trims the array to that count, so an empty list gives an empty
				// array.
				ArrayAsList.Add(ref arr, v, added++);
			}
			Array.Resize(ref arr, added);
			return arr;
		}

		/// <summary>
		/// Serves a JSON object as a response.
		/// </summary>
		/// <param name="response">The response to send the file in.</param>
		/// <param name="value">Value to convert to JSON.</param>
		private void ServeJSON(HttpListenerResponse response, object value)
		{
			response.ContentType = "application/json";
			response.ContentEncoding = System.Text.Encoding.UTF8;

			value.Serialize(response.OutputStream);
		}

		/// <summary>
		/// Serves a string as a response.
		/// </summary>
		/// <param name="response">The response to send the file in.</param>
		/// <param name="str">String to send.</param>
		/// <param name="mimeType">Mime type to use, e.g. "text/plain".</param>
		private void ServeString(HttpListenerResponse response, string str, string mimeType)
		{
			response.ContentType = mimeType;
			response.ContentEncoding = System.Text.Encoding.UTF8;
			
			byte[] buf = response.ContentEncoding.GetBytes(str);
			// The length is the encoded byte count, not the string length: "é" is one char but two
			// UTF-8 bytes.
			response.ContentLength64 = buf.Length;
			response.OutputStream.Write(buf, 0, buf.Length);
		}

		/// <summary>
		/// Serves a byte array as a response.
		/// </summary>
		/// <param name="response">The response to send the byte sequence in.</param>
		/// <param name="buf">Byte sequence to send.</param>
		/// <param name="mimeType">Mime type to use, e.g. "text/plain".</param>
		private static void ServeBytes(HttpListenerResponse response, byte[] buf, string mimeType)
		{
			response.ContentType = mimeType;
			response.ContentLength64 = buf.Length;
			response.OutputStream.Write(buf, 0, buf.Length);
		}

		/// <summary>
		/// Serves a resource file as the response.
		/// </summary>
		/// <param name="response">The response to send the file in.</param>
		/// <param name="file">The file to send.</param>
		/// <remarks>
		/// Substitutes and includes additional content as needed.
		/// </remarks>
		private void ServeTemplateResource(HttpListenerResponse response, string file)
		{
			response.ContentType = "text/html";
			response.ContentEncoding = System.Text.Encoding.UTF8;

			// Disposing the writer closes the output stream, so nothing can be written to the
			// response afterwards.
			using (var sw = new StreamWriter(response.OutputStream, System.Text.Encoding.UTF8))
			{
				ServeTemplateResource(sw, file);
			}
		}

		/// <summary>
		/// Writes a resource file's contents to a StreamWriter.
		/// </summary>
		/// <param name="sw">The StreamWriter to write the file to.</param>
		/// <param name="file">The file to send.</param>
		/// <remarks>
		/// Substitutes and includes additional content as needed.
		/// </remarks>
		private static void ServeTemplateResource(StreamWriter sw, string file)
		{
			// For "a<!--#include virtual=\"/x.html\" -->b" the split gives "a" and "/x.html\"
			// -->b". Each later segment starts with an include name ending at the first quote.
			string[] segments = GetResourceFile(file).Split(new string[] { "<!--#include virtual=\"" }, StringSplitOptions.None);
			if (segments.Length > 0)
				sw.Write(segments[0]);

			for (int i = 1; i < segments.Length; ++i)
			{
				var segment = segments[i];

				// A segment with no closing quote is dropped entirely.
				int directivePos = segment.IndexOf('"');
				if (directivePos >= 0)
				{
					string includeFile = segment.Substring(0, directivePos);
					if (includeFile.EndsWith(".template.html"))
					{
						// Included templates are expanded recursively and must not include each
						// other in a cycle.
						ServeTemplateResource(sw, includeFile);
					}
					else
					{
						try
						{
							sw.Write(GetResourceFile(includeFile));
						}
						catch { }
					}

					int directiveEnd = segment.IndexOf("-->", directivePos);
					// Text after "-->" is kept. Without "-->" the rest of the segment is dropped.
					if (directiveEnd > 0)
					{
						sw.Write(segment.Substring(directiveEnd + 3));
					}
				}
			}
		}

		/// <summary>
		/// Gets the contents of a file with the specified name that has been compiled as an embedded resource file.
		/// </summary>
		/// <param name="file">The name of the file to get the contents of.</param>
		/// <returns>Contents of the specified file as a string.</returns>
		private static string GetResourceFile(string file)
		{
			string content;

			// "/css/main.css" maps to resource "Modest.Executables.Mime.css.main.css".
			Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Modest.Executables.Mime" + file.Replace('/', '.'));

			if (resource != null)
			{
				using (resource)
				{
					using (StreamReader sr = new StreamReader(resource))
					{
						content = sr.ReadToEnd();
					}
				}
			}
			else
			{
				Console.Error.WriteLine("Unable to serve resource file \"" + file + "\".");
				// A missing resource is logged and expands to nothing.
				content = string.Empty;
			}

			return content;
		}

		/// <summary>
		/// Serves a resource file as the response.
		/// </summary>
		/// <param name="response">The response to send the file in.</param>
		/// <param name="file">The file to send.</param>
		private void ServeResource(HttpListenerResponse response, string file)
		{
			if (file.EndsWith(".template.html"))
			{
				this.ServeTemplateResource(response, file);
				return;
			}

			// Extensions not listed below get no ContentType.
			string extension = Path.GetExtension(file);

			switch (extension)
			{
				case ".html":
					response.ContentType = "text/html";
					response.ContentEncoding = System.Text.Encoding.UTF8;
					break;
				case ".js":
					response.ContentType = "text/javascript";
					response.ContentEncoding = System.Text.Encoding.UTF8;
					break;
				case ".css":
					response.ContentType = "text/css";
					response.ContentEncoding = System.Text.Encoding.UTF8;
					break;
				case ".png":
					response.ContentType = "image/png";
					break;
				case ".gif":
					response.ContentType = "image/gif";
					break;
			}
			
			using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Modest.Executables.Mime" + file.Replace('/', '.')))
			{
				if (resource != null)
				{
					// The length must be set before any body bytes are written.
					response.ContentLength64 = resource.Length;
					try
					{
						// Copy errors are swallowed so they don't end the listener thread.
						resource.CopyTo(response.OutputStream);
					}
					catch { }
				}
				else
				{
					// The response then keeps its default status and an empty body.
					Console.Error.WriteLine("Unable to serve resource file \"" + file + "\".");
				}
			}
		}

		/// <summary>
		/// Gets the port of the web server.
		/// </summary>
		public int Port { get { return this.port; } }

		/// <summary>
		/// Gets the default URL of this web server.
		/// </summary>
		public string DefaultUrl
		{
			get
			{
				// Invariant formatting keeps the port as plain digits in the prefix.
				return "http://localhost:" + port.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + "/";
			}
		}

		/// <summary>
		/// Gets an available unused port for a TCP server.
		/// </summary>
		private static int GetRandomUnusedPort()
		{
			// Port 0 lets the system pick a free port. It is released again before HttpListener
			// binds it, so another process could take it in between.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
