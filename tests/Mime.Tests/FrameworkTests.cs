/*
 * Tests framework pieces on their own: experiment range parsing and its error messages, the
 * ordered IndexedDictionary, the ajax WebServer against a plain target object, and the
 * WebSocketServer's joining of fragmented messages and its maximum length. The WebSocket tests
 * share EchoClient, which starts a fresh loopback server that echoes each text message. They write
 * and read through MimeConnection's Send and Receive helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using Modest;
using Modest.Executables.Mime;
using Modest.Modularity;
using Modest.WebSocket;
using Xunit;

namespace Mime.Tests
{
	public class FrameworkTests
	{
		/// <summary>
		/// Collects every reported error so a test can count and inspect them; it adds no members
		/// of its own.
		/// </summary>
		private sealed class ErrorList : List<IError>, IErrorHandler
		{
		}

		/// <summary>
		/// One whole-number and one floating parameter, so the tests reach both the integer and the
		/// double parsing rules.
		/// </summary>
		private static readonly ExperimentParameter[] Parameters = { new ExperimentParameter("N", typeof(int)), new ExperimentParameter("p", typeof(double)) };

		[Fact]
		public void ExperimentsAreTheCrossProductOfTheRanges()
		{
			// N=1:3:1 gives 1, 2, 3 and p=0.5:1:0.25 gives 0.5, 0.75, 1.0, so the product has 3 ×
			// 3 = 9 experiments.
			var experiments = Experiment.Parse(Parameters, new[] { "N=1:3:1", "p=0.5:1:0.25" }, CultureInfo.InvariantCulture, new ErrorList());

			Assert.Equal(9, experiments.Length);
			// The first experiment takes the low end of both ranges and the last (index 8) takes
			// the high end of both.
			Assert.Equal(new object[] { 1, 0.5 }, new[] { experiments[0]["N"], experiments[0]["p"] });
			Assert.Equal(new object[] { 3, 1.0 }, new[] { experiments[8]["N"], experiments[8]["p"] });
			// With no parameters and no strings, the result still holds one experiment, the empty
			// combination, rather than none.
			Assert.Single(Experiment.Parse(new ExperimentParameter[0], new string[0], CultureInfo.InvariantCulture, new ErrorList()));
		}

		[Theory]
		[InlineData("N=1, p=2, q=3", "Unknown experiment parameter \"q\".")]
		[InlineData("N=1, p=2, N=2", "Experiment parameter \"N\" is assigned more than once.")]
		[InlineData("N=1", "Experiment parameter \"p\" has no value.")]
		[InlineData("N=1, p=x", "Invalid number \"x\" for experiment parameter \"p\".")]
		[InlineData("N=1:3:0, p=2", "The step for experiment parameter \"N\" must be positive.")]
		[InlineData("N=1.5, p=2", "Experiment parameter \"N\" takes whole numbers only.")]
		[InlineData("N=3000000000, p=2", "Invalid number \"3000000000\" for experiment parameter \"N\".")]
		[InlineData("N=4:1:1, p=2", "The range for experiment parameter \"N\" ends below its start.")]
		public void AnExperimentErrorIsReported(string experiments, string message)
		{
			var errors = new ErrorList();
			var location = new DocumentLocation(null);
			var componentId = Guid.NewGuid();

			// The errors pass through a location handler so the test can check that the location
			// and component id are attached to the error; Parse is expected to return null for
			// each of these inputs.
			Assert.Null(Experiment.Parse(Parameters, new[] { experiments }, CultureInfo.InvariantCulture, errors.GetLocationErrorHandler(location, componentId)));
			var error = Assert.Single(errors);
			Assert.Equal(message, error.Message);
			Assert.Equal(Severity.Error, error.Severity);
			Assert.Same(location, error.Location);
			// ComponentId is only on the concrete Error type, hence the cast.
			Assert.Equal(componentId, ((Error)error).ComponentId);
		}

		[Fact]
		public void IndexedDictionaryKeepsAndMovesItsOrder()
		{
			var panels = new IndexedDictionary<string, int> { { "a", 1 }, { "b", 2 }, { "c", 3 } };

			// Moving "c" to index 0 shifts "a" and "b" one place later, giving values 3, 1, 2 and
			// putting "b" at index 2.
			panels.Move("c", 0);
			Assert.Equal(new[] { 3, 1, 2 }, panels.Values);
			Assert.Equal(2, panels.IndexOf("b"));
			// After "a" is removed the others close up and "d" is appended at the end, so the keys
			// read c, b, d.
			Assert.True(panels.Remove("a"));
			panels.Add("d", 4);
			Assert.Equal(new[] { "c", "b", "d" }, panels.Keys);
			Assert.Equal(-1, panels.IndexOf("a"));
		}

		/// <summary>
		/// The test reaches Echo, Count and Fail through echo.ajax, count.ajax and fail.ajax.
		/// </summary>
		public sealed class AjaxTarget
		{
			public int Count(string[] items)
			{
				return items.Length;
			}

			public string Echo(string text)
			{
				return text;
			}

			public string Fail()
			{
				throw new InvalidOperationException("Broken.");
			}
		}

		[Fact]
		public void WebServerAnswersEveryAjaxRequest()
		{
			var server = new WebServer(new AjaxTarget());
			server.Start();
			try
			{
				using (var client = new WebClient())
				{
					Func<string, string, string> post = (url, body) =>
					{
						client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
						return client.UploadString(server.DefaultUrl + url, body);
					};
					// Two values for a single string parameter: the reply is the last one, "b", as
					// a JSON string.
					Assert.Equal("\"b\"", post("echo.ajax", "text=a&text=b"));
					// The expected 2 shows that the two items[] values fill the array and that the
					// plain items=a is not counted.
					Assert.Equal("2", post("count.ajax", "items=a&items[]=b&items[]=c"));
					// A throwing method still gets a reply, which carries the exception's message;
					// the next request shows the server keeps serving afterwards.
					Assert.Contains("Ajax error: Broken.", post("fail.ajax", ""));
					Assert.Equal("\"c\"", post("echo.ajax", "text=c"));
				}
			}
			finally
			{
				// Stop runs in finally so that a failed assertion does not leave the server
				// listening.
				server.Stop();
			}
		}

		/// <summary>
		/// Port 0 lets the system pick a free port, which is read back from LocalEndpoint. Each
		/// text message goes straight back to the client that sent it.
		/// </summary>
		private static ClientWebSocket EchoClient(int maximumMessageLength)
		{
			var server = new WebSocketServer(new IPEndPoint(IPAddress.Loopback, 0), maximumMessageLength, 10);
			server.Connected += (source, e) => e.Client.TextMessageReceived += (s, m) => m.Client.SendMessage(m.Message, 0);
			server.Start();
			var socket = new ClientWebSocket();
			socket.ConnectAsync(new Uri("ws://127.0.0.1:" + server.LocalEndpoint.Port + "/"), CancellationToken.None).Wait();
			return socket;
		}

		[Fact]
		public void WebSocketJoinsFragmentsOfALargeMessage()
		{
			using (var socket = EchoClient(1000000))
			{
				// Each "ä" takes two UTF-8 bytes, so when the text is split by bytes a fragment
				// boundary can fall inside a character, and the server must join the fragments
				// before decoding.
				var text = string.Concat(Enumerable.Range(0, 30000).Select(i => "ä" + i));
				// Send returns its own text, so this compares what was sent with the echoed whole
				// message.
				Assert.Equal(MimeConnection.Send(socket, text, 3), MimeConnection.Receive(socket));
				Assert.Equal(MimeConnection.Send(socket, "short"), MimeConnection.Receive(socket));
			}
		}

		[Fact]
		public void WebSocketClosesOnAMessageOverItsMaximumLength()
		{
			using (var socket = EchoClient(1000))
			{
				// 1200 bytes is over the 1000-byte limit. Receive returns null because the server
				// answers with a close frame, whose status is MessageTooBig.
				MimeConnection.Send(socket, new string('x', 1200), 2);
				Assert.Null(MimeConnection.Receive(socket));
				Assert.Equal(WebSocketCloseStatus.MessageTooBig, socket.CloseStatus);
			}
		}
	}
}
