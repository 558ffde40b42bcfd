/*
 * Builds a new SignPDFHashWebSocketService for every connection the socket server hands over,
 * passing that connection's stream, TCP client and handshake header.
 */
using System.IO;
using System.Net.Sockets;
using WebSockets;
using WebSockets.Common;

namespace DranoTec.Server
{
	/// <summary>
	/// Gives each WebSocket connection its SignPDFHashWebSocketService.
	/// </summary>
	public class ServiceFactory : IServiceFactory
	{
		private readonly string webRoot;

		public ServiceFactory(string webRoot)
		{
			this.webRoot = webRoot;
		}

		public IService CreateInstance(Stream stream, TcpClient tcpClient, string header)
		{
			return new SignPDFHashWebSocketService(stream, tcpClient, header);
		}
	}
}
