/*
 * Carries the connection that raised a WebSocket event and, for messages, the payload: text is
 * already decoded to a string, and binary data stays as raw bytes.
 */
using System;

namespace Modest.WebSocket
{
	public class WebSocketClientEventArgs : EventArgs
	{
		public WebSocketClientEventArgs(WebSocketClient client)
		{
			Client = client;
		}

		public WebSocketClient Client { get; }
	}

	public sealed class TextMessageEventArgs : WebSocketClientEventArgs
	{
		public TextMessageEventArgs(WebSocketClient client, string message) : base(client)
		{
			Message = message;
		}

		public string Message { get; }
	}

	public sealed class BinaryMessageEventArgs : WebSocketClientEventArgs
	{
		public BinaryMessageEventArgs(WebSocketClient client, byte[] message) : base(client)
		{
			Message = message;
		}

		public byte[] Message { get; }
	}
}
