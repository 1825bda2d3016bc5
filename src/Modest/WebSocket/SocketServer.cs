using System.Net;
using System.Net.Sockets;

namespace Modest.WebSocket
{
	/// <summary>
	/// A TCP server listening on one local end point.
	/// </summary>
	public abstract class SocketServer
	{
		protected SocketServer(IPEndPoint endPoint)
		{
			Listener = new TcpListener(endPoint);
		}

		protected TcpListener Listener { get; }

		/// <summary>
		/// The end point listened on; after the server has started, this holds the port that was
		/// chosen for port 0.
		/// </summary>
		public IPEndPoint LocalEndpoint => (IPEndPoint)Listener.LocalEndpoint;
	}
}
