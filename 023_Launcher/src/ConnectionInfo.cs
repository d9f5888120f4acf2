/*
 * Immutable holder of a connection's Guid, client IP address string and client port, all set once
 * by the constructor.
 */
using System;

namespace Launcher
{
	public class ConnectionInfo
	{
		public Guid Id { get; private set; }
		public string ClientIpAddress { get; private set; }
		public int ClientPort { get; private set; }

		public ConnectionInfo(Guid id, string clientIpAddress, int clientPort) {
			this.Id = id;
			this.ClientIpAddress = clientIpAddress;
			this.ClientPort = clientPort;
		}
	}
}
