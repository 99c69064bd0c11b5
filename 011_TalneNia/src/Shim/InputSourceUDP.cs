/*
 * Receives a UDP stream, unicast or multicast, from an address and port taken from a URL. A
 * background thread feeds each datagram to the inherited Write. The constructor binds the socket,
 * joins the group when the address is multicast, and starts the thread. The thread loops until the
 * inherited shutdown flag is set and then closes the socket.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using NorveRix;
using System.Runtime.InteropServices;

namespace TalneNia.Shim
{
	public class InputSourceUDP : InputSource
	{
		private UdpClient receivingUdpClient;
		IPEndPoint listenEndPoint;
		string url;
		public InputSourceUDP( String url )
		{
			this.url = url;
			Uri uri = new Uri( url );
			this.receivingUdpClient = new System.Net.Sockets.UdpClient();
			this.receivingUdpClient.ExclusiveAddressUse = false;
			this.receivingUdpClient.Client.SetSocketOption( SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.IpTimeToLive, true );
			// The one-second timeout makes Receive return regularly so the loop can notice
			// shutdown.
			this.receivingUdpClient.Client.ReceiveTimeout = 1000;
			IPAddress ipAddress = System.Net.IPAddress.Parse( uri.Host );
			// On Windows the socket binds to every local address on the port; elsewhere it binds
			// to the URL's own address.
			if( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
			{
				this.listenEndPoint = new IPEndPoint( IPAddress.Any, uri.Port );
			}
			else
			{
				this.listenEndPoint = new IPEndPoint( ipAddress, uri.Port );
			}
			this.receivingUdpClient.Client.Bind( this.listenEndPoint );
			Byte[] addrBytes = ipAddress.GetAddressBytes();
			// A high nibble of 1110 in the first byte (224 to 239) marks the IPv4 multicast range;
			// the group is joined with a TTL of 10.
			if( ( addrBytes[ 0 ] & 0xF0 ) == 0xE0 )
			{
				Logger.Debug( "udp multicast" );
				this.receivingUdpClient.JoinMulticastGroup( ipAddress, 10 );
			}
			this.workerThread = new Thread( this.WorkerThread );
			this.workerThread.Name = "InputSourceUDP Thread";
			this.workerThread.IsBackground = true;
			this.workerThread.Start();
		}

		public void WorkerThread()
		{
			try
			{
				Logger.Debug( "UDP input source starting: " + url );
				DateTime lastStatusTime = DateTime.MinValue;
				Int64 dataReceived = 0;
				while( !shutdown )
				{
					try
					{
						Byte[] buffer = receivingUdpClient.Receive( ref listenEndPoint );
						if( buffer != null )
						{
							Write( buffer, 0, buffer.Length );
							dataReceived += buffer.Length;
						}
					}
					catch( Exception )
					{
						// Receive timeouts land here, and the short sleep keeps a failing socket
						// from spinning the loop.
						Thread.Sleep( 10 );
					}
					// The byte count is logged at most once every ten seconds.
					if( lastStatusTime.AddMilliseconds( 10000 ) < DateTime.Now )
					{
						Logger.Debug( "Have received " + dataReceived.ToString() + " bytes from udp source" );
						lastStatusTime = DateTime.Now;
					}
				}
				Logger.Debug( "Shutting down UDP input stream" );
				this.receivingUdpClient.Close();
				this.receivingUdpClient = null;
			}
			catch( Exception e )
			{
				Logger.Error( e.ToString() );
			}
		}
	}
}
