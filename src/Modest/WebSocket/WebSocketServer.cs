/*
 * Accepts TCP connections on a background task and serves each on its own background thread. Serve
 * reads the HTTP upgrade request and answers with the accept hash, or with 400 if no key is found.
 * It then wraps the socket in a WebSocketClient and raises Connected so handlers can subscribe to
 * its events. Finally it runs the client's read loop on that same thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Modest.WebSocket
{
	/// <summary>
	/// A WebSocket server (RFC 6455): each accepted connection is upgraded by its handshake,
	/// announced through Connected, and then read on a thread of its own.
	/// </summary>
	public sealed class WebSocketServer : SocketServer
	{
		private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

		private readonly int maximumMessageLength;
		private readonly int backlog;

		public WebSocketServer(IPEndPoint endPoint, int maximumMessageLength, int backlog) : base(endPoint)
		{
			this.maximumMessageLength = maximumMessageLength;
			this.backlog = backlog;
		}

		public event EventHandler<WebSocketClientEventArgs> Connected;

		/// <summary>
		/// Starts listening; the task ends when the server is stopped.
		/// </summary>
		public Task Start()
		{
			Listener.Start(backlog);
			return Task.Run(() =>
			{
				for (;;)
				{
					TcpClient tcpClient;
					try
					{
						tcpClient = Listener.AcceptTcpClient();
					}
					catch (Exception)
					{
						// the listener has been stopped
						return;
					}
					// Background threads do not keep the process alive once its foreground threads
					// end.
					new Thread(() => Serve(tcpClient)) { IsBackground = true }.Start();
				}
			});
		}

		public void Stop()
		{
			Listener.Stop();
		}

		private void Serve(TcpClient tcpClient)
		{
			try
			{
				var stream = tcpClient.GetStream();
				// Multiline lets ^ and $ match at each header line, and the header name matches in
				// any case.
				var key = Regex.Match(ReadRequest(stream), @"^Sec-WebSocket-Key:\s*(\S+)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
				if (!key.Success)
				{
					var refusal = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n");
					stream.Write(refusal, 0, refusal.Length);
					tcpClient.Close();
					return;
				}

				string accept;
				using (var sha1 = SHA1.Create())
					accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key.Groups[1].Value + HandshakeGuid)));
				var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
				stream.Write(response, 0, response.Length);
			}
			catch (Exception)
			{
				tcpClient.Close();
				return;
			}

			var client = new WebSocketClient(tcpClient, maximumMessageLength);
			try
			{
				// Raised before Run so handlers are attached before the first message is read. A
				// throwing handler is logged and the connection still runs.
				Connected?.Invoke(this, new WebSocketClientEventArgs(client));
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
			}
			client.Run();
		}

		private static string ReadRequest(NetworkStream stream)
		{
			var request = new StringBuilder();
			// Reads one byte at a time so that nothing after the blank line ending the headers is
			// taken from the stream. Going past 16384 characters, or reaching the end of the
			// stream, aborts the handshake.
			while (!request.ToString().EndsWith("\r\n\r\n"))
			{
				var b = stream.ReadByte();
				if (b < 0 || request.Length > 16384)
					throw new InvalidOperationException("Incomplete WebSocket handshake.");
				request.Append((char)b);
			}
			return request.ToString();
		}
	}
}
