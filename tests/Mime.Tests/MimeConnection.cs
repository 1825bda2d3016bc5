/*
 * Runs one mime WebSocket server that the whole test assembly shares, and gives each test a client
 * socket to it. The static Started field runs Start once. Start points XDG_DATA_HOME at a
 * temporary folder, initialises the configuration, and creates a new MimeServer for each client
 * that connects, keeping the newest in Server. Instances connect when constructed. Ajax sends one
 * command and keeps any other messages in Resources until the matching reply arrives. Parallel
 * test runs are off because all tests share this server and the Server property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Modest.Executables.Mime;
using Modest.WebSocket;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mime.Tests
{
	/// <summary>
	/// Starts mime's server as Program.Main does, with its configuration in a folder of its own,
	/// and talks to it as the window does.
	/// </summary>
	public sealed class MimeConnection : IDisposable
	{
		/// <summary>
		/// Unique for each run, so the tests never use the user's own configuration.
		/// </summary>
		public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "mime-tests-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Exists only to run Start when the type is first used. It must stay after DataFolder,
		/// because static fields initialise in textual order and Start reads DataFolder.
		/// </summary>
		private static readonly object Started = Start();

		public readonly ClientWebSocket Socket = new ClientWebSocket();

		public readonly List<JObject> Resources = new List<JObject>();

		public static int Port { get; private set; }

		/// <summary>The server of the newest connection.</summary>
		internal static MimeServer Server { get; private set; }

		private static object Start()
		{
			// Set before Configuration.Initialize so the configuration lands under DataFolder.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
			Configuration.Initialize("Modest", "mime");
			var manager = Modest.Executables.Mime.Mime.Instance;
			var websocket = new WebSocketServer(new IPEndPoint(IPAddress.Loopback, 0), 134217728, 1024);
			// Each new client replaces Server, so a test must read it while its own connection is
			// the newest.
			websocket.Connected += (source, e) => (Server = new MimeServer()).HandleClient(e.Client);
			websocket.Start();
			Port = websocket.LocalEndpoint.Port;
			return manager;
		}

		public MimeConnection()
		{
			Socket.ConnectAsync(new Uri("ws://127.0.0.1:" + Port + "/"), CancellationToken.None).Wait();
		}

		public static string Send(ClientWebSocket socket, string text, int fragments = 1)
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			// Ceiling division: 5 bytes in 3 fragments gives size 2, sent as 2, 2 and 1 bytes, and
			// only the last chunk carries the end-of-message flag. An empty text sends no frame at
			// all.
			var size = (bytes.Length + fragments - 1) / fragments;
			for (var offset = 0; offset < bytes.Length; offset += size)
				socket.SendAsync(new ArraySegment<byte>(bytes, offset, Math.Min(size, bytes.Length - offset)), WebSocketMessageType.Text, offset + size >= bytes.Length, CancellationToken.None).Wait();
			return text;
		}

		/// <summary>Reads one whole message; null when the server closed the connection.</summary>
		public static string Receive(ClientWebSocket socket)
		{
			var message = new MemoryStream();
			var buffer = new byte[65536];
			WebSocketReceiveResult result;
			do
			{
				// Partial reads are appended to the stream until EndOfMessage, so a message longer
				// than the buffer spans several reads.
				result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
				if (result.MessageType == WebSocketMessageType.Close)
					return null;
				message.Write(buffer, 0, result.Count);
			}
			while (!result.EndOfMessage);
			return Encoding.UTF8.GetString(message.ToArray());
		}

		/// <summary>
		/// Sends an ajax request and gives its reply's data; resources sent before it are kept.
		/// </summary>
		public dynamic Ajax(string url, object data = null)
		{
			Send(Socket, new JObject { ["cmd"] = "ajax", ["url"] = url, ["data"] = data == null ? new JObject() : JObject.FromObject(data) }.ToString());
			for (;;)
			{
				// Any message that is not the reply to this url is a resource the server pushed
				// first; these are kept in arrival order.
				var reply = JObject.Parse(Receive(Socket));
				if ((string)reply["cmd"] == "ajax" && (string)reply["url"] == url)
					return reply["data"];
				Resources.Add(reply);
			}
		}

		public void Dispose()
		{
			Socket.Dispose();
		}
	}
}
