/*
 * Speaks the WebSocket framing protocol over an upgraded TCP stream. Run reads frames in a loop,
 * unmasks them, answers pings, joins fragments into messages and dispatches each finished message
 * to the events. SendFrame writes frames under sendLock. Close sends a close frame once, marks the
 * client disposed and closes the socket, so later sends throw.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Modest.WebSocket
{
	/// <summary>
	/// One WebSocket connection on the server side. Its messages are handled one at a time, in the
	/// order they arrive, on the connection's own thread.
	/// </summary>
	public sealed class WebSocketClient : IDisposable
	{
		private const int OpContinuation = 0x0, OpText = 0x1, OpBinary = 0x2, OpClose = 0x8, OpPing = 0x9, OpPong = 0xA;

		private readonly TcpClient tcpClient;
		private readonly Stream stream;
		private readonly int maximumMessageLength;
		private readonly object sendLock = new object();
		private bool disposed;

		internal WebSocketClient(TcpClient tcpClient, int maximumMessageLength)
		{
			this.tcpClient = tcpClient;
			this.maximumMessageLength = maximumMessageLength;
			stream = tcpClient.GetStream();
		}

		public event EventHandler<TextMessageEventArgs> TextMessageReceived;

		public event EventHandler<BinaryMessageEventArgs> BinaryMessageReceived;

		public event EventHandler<WebSocketClientEventArgs> Disconnected;

		/// <summary>
		/// Sends a text message in one frame; maximumFrameLength is not used.
		/// </summary>
		public void SendMessage(string message, int maximumFrameLength)
		{
			var bytes = Encoding.UTF8.GetBytes(message);
			SendFrame(OpText, bytes, 0, bytes.Length, true);
		}

		public void Dispose()
		{
			Close(1000);
		}

		private void SendFrame(int opcode, byte[] payload, int offset, int count, bool fin)
		{
			lock (sendLock)
			{
				if (disposed)
					throw new ObjectDisposedException(nameof(WebSocketClient));

				var header = new MemoryStream();
				// The first byte holds the FIN bit plus the opcode, so a final text frame starts
				// with 0x81.
				header.WriteByte((byte)((fin ? 0x80 : 0) | opcode));
				// Lengths under 126 fit in the second byte. Lengths up to 65535 use 126 plus two
				// big-endian bytes, so 300 gives 126, 0x01, 0x2C. Larger lengths use 127 plus
				// eight bytes.
				if (count < 126)
					header.WriteByte((byte)count);
				else if (count <= ushort.MaxValue)
				{
					header.WriteByte(126);
					header.WriteByte((byte)(count >> 8));
					header.WriteByte((byte)count);
				}
				else
				{
					header.WriteByte(127);
					for (var shift = 56; shift >= 0; shift -= 8)
						header.WriteByte((byte)((long)count >> shift));
				}
				header.Write(payload, offset, count);
				// The lock keeps frames from concurrent senders from interleaving. GetBuffer may
				// be longer than the data written, hence the explicit length.
				stream.Write(header.GetBuffer(), 0, (int)header.Length);
			}
		}

		/// <summary>
		/// Reads frames until the connection closes, then raises Disconnected.
		/// </summary>
		internal void Run()
		{
			try
			{
				var message = new MemoryStream();
				// Kept across frames so that continuation frames inherit the opcode of the frame
				// that started the message.
				var messageOpcode = OpText;
				for (;;)
				{
					var head = ReadExactly(2);
					var fin = (head[0] & 0x80) != 0;
					var opcode = head[0] & 0x0F;
					long length = head[1] & 0x7F;
					if (length == 126)
						length = ToLength(ReadExactly(2));
					else if (length == 127)
						length = ToLength(ReadExactly(8));
					// RFC 6455 5.1: a client masks every frame it sends.
					if ((head[1] & 0x80) == 0)
					{
						Close(1002);
						break;
					}
					// Counts the bytes already buffered for a fragmented message, so the limit
					// applies to the whole message rather than to one frame.
					if (length + message.Length > maximumMessageLength)
					{
						Close(1009);
						break;
					}

					var mask = ReadExactly(4);
					var payload = ReadExactly((int)length);
					// Each payload byte is XORed with the mask byte at its index modulo 4.
					for (var i = 0; i < payload.Length; ++i)
						payload[i] ^= mask[i % 4];

					if (opcode == OpClose)
					{
						// Dispose answers with close code 1000 before the loop ends.
						Dispose();
						break;
					}
					if (opcode == OpPing)
					{
						SendFrame(OpPong, payload, 0, payload.Length, true);
						continue;
					}
					if (opcode == OpPong)
						continue;
					if (opcode != OpContinuation)
						messageOpcode = opcode;

					message.Write(payload, 0, payload.Length);
					if (fin)
					{
						// The buffer is reset after dispatch so the next message starts empty.
						Dispatch(messageOpcode, message.ToArray());
						message.SetLength(0);
					}
				}
			}
			catch (Exception)
			{
				// the connection was closed or broken
			}

			// Reached on every exit. If Close has already run, this call does nothing, because
			// Close returns once disposed is set.
			Dispose();
			Disconnected?.Invoke(this, new WebSocketClientEventArgs(this));
		}

		private void Dispatch(int opcode, byte[] message)
		{
			try
			{
				if (opcode == OpBinary)
					BinaryMessageReceived?.Invoke(this, new BinaryMessageEventArgs(this, message));
				else
					TextMessageReceived?.Invoke(this, new TextMessageEventArgs(this, Encoding.UTF8.GetString(message)));
			}
			catch (Exception e)
			{
				// A failing handler is logged and does not end the connection.
				Console.Error.WriteLine(e);
			}
		}

		private void Close(int statusCode)
		{
			lock (sendLock)
			{
				if (disposed)
					return;
				try
				{
					// Sent before disposed is set, because SendFrame refuses frames after that;
					// the lock is re-entered, which Monitor allows. Status codes go out
					// big-endian, so 1009 gives 0x03, 0xF1.
					SendFrame(OpClose, new[] { (byte)(statusCode >> 8), (byte)statusCode }, 0, 2, true);
				}
				catch (Exception)
				{
				}
				disposed = true;
				tcpClient.Close();
			}
		}

		private static long ToLength(byte[] bytes)
		{
			long length = 0;
			// Reads the bytes big-endian: 0x01, 0x2C give 300.
			foreach (var b in bytes)
				length = (length << 8) | b;
			return length;
		}

		private byte[] ReadExactly(int count)
		{
			var buffer = new byte[count];
			for (var read = 0; read < count;)
			{
				var n = stream.Read(buffer, read, count - read);
				// A read of zero means the peer closed the connection; the exception ends Run's
				// loop.
				if (n <= 0)
					throw new EndOfStreamException();
				read += n;
			}
			return buffer;
		}
	}
}
