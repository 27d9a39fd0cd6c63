/*
 * Socket layer control: set host and port, connect, close, suspend or resume, with an inactivity
 * timeout.
 */
using Garvotia.SGS.Net.Cryptography;

namespace Garvotia.SGS.Net
{
	public interface IGNetLayer
	{
		uint HostRaw { get; }
		ushort PortRaw { get; }

		uint SocketInactivityTimeout
		{
			get;
			set;
		}

		bool Connected { get; }

		void ClientResumed();

		void ClientSuspended();

		void Close();

		void Connect();

		void SetHost(string host);

		void SetPort(ushort port);
	}
}
