/*
 * Receives an RTP or plain UDP stream from a URL and passes its datagram payloads to the inherited
 * InputSource Write. The constructor looks at the URL host: for a multicast address it binds the
 * port on all interfaces and joins the group, and otherwise it opens a unicast socket on the port.
 * It then starts WorkerThread, which receives until the inherited shutdown flag is set and logs
 * byte totals at intervals.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using NorveRix;
using System.Runtime.InteropServices;

namespace TalneNia.Shim
{
	public static class IPAddressExtensions
	{
		/// <summary>
		/// IPv4 addresses count as multicast when the first octet is 224 through 239, so 239.x
		/// gives true and 192.x gives false; IPv6 uses the framework's own flag, and other families
		/// give false.
		/// </summary>
		public static Boolean IsMulticast( this IPAddress ip )
		{
			if( ip.AddressFamily == AddressFamily.InterNetwork )
			{
				var address = ip.GetAddressBytes()[ 0 ];
				return( address >= 224 && address <= 239 );
			}
			else if( ip.AddressFamily == AddressFamily.InterNetworkV6 )
			{
				return( ip.IsIPv6Multicast );
			}
			else
			{
				return false;
			}
		}
	}

	public class InputSourceRTP : InputSource
	{
		private UdpClient receivingUdpClient;
		IPEndPoint listenEndPoint;
		private String url = "";
		public InputSourceRTP( String url )
		{
			this.url = url;
			Uri uri = new Uri( url );
			Logger.Debug( "RTP input source starting" );

			if( IsMulticast( uri ) )
			{
				this.receivingUdpClient = new UdpClient();
				// The one-second timeout makes Receive throw when no data arrives, so the worker
				// loop can check shutdown at least once a second.
				this.receivingUdpClient.Client.ReceiveTimeout = 1000;
				if (!IPAddress.TryParse(uri.Host, out var ipAddress))
				{
					Logger.Error($"Invalid IP address in url: {url}");
					// The constructor returns before the worker thread is created, so no data is
					// ever read from this source.
					return;
				}

				this.receivingUdpClient.Client.SetSocketOption(SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.IpTimeToLive, true);
				// The socket binds to all interfaces on the URL's port and then joins the group,
				// so group traffic to that port reaches it.
				this.receivingUdpClient.Client.Bind(new IPEndPoint(IPAddress.Any, uri.Port));
				this.receivingUdpClient.JoinMulticastGroup(ipAddress);
				if( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
				{
					// Receive overwrites this endpoint with each sender's address, so this first
					// value only seeds the ref parameter.
					this.listenEndPoint = new IPEndPoint( IPAddress.Any, uri.Port );
				}
				else
				{
					this.listenEndPoint = new IPEndPoint( ipAddress, uri.Port );
				}
			}
			else
			{
				this.receivingUdpClient = new System.Net.Sockets.UdpClient( uri.Port );
				this.receivingUdpClient.Client.ReceiveTimeout = 1000;
				this.listenEndPoint = new IPEndPoint( IPAddress.Any, uri.Port );
			}
			this.workerThread = new Thread( this.WorkerThread );
			this.workerThread.Name = "InputSourceRTP Thread";
			this.workerThread.IsBackground = true;
			this.workerThread.Start();
		}

		/// <summary>
		/// A host name that is not a literal IP address, such as a DNS name, never counts as
		/// multicast and takes the unicast path.
		/// </summary>
		public static Boolean IsMulticast( Uri uri )
		{
			if( IPAddress.TryParse( uri.Host, out var ip ) )
			{
				return( ip.IsMulticast() );
			}
			return( false );
		}

		public void WorkerThread()
		{
			try
			{
				DateTime lastStatusTime = DateTime.MinValue;
				Int64 dataReceived = 0;
				while( !shutdown )
				{
					try
					{
						// A timeout or socket error throws here; the catch sleeps 10 ms and the
						// loop checks shutdown again.
						Byte[] buffer = receivingUdpClient.Receive( ref listenEndPoint );
						if( buffer != null )
						{
							// have seen some UDP streams contains straight TS packets of size 1328!  
							if( buffer.Length == 1328 )
							{
								// Skipping 12 bytes, the size of a basic RTP header, leaves 1316
								// bytes, which is exactly seven 188-byte transport stream packets.
								Write( buffer, 12, buffer.Length - 12 );
								dataReceived += ( buffer.Length - 12 );
							}
							else
							{
								Write( buffer, 0, buffer.Length );
								dataReceived += buffer.Length;
							}
						}
					}
					catch( Exception )
					{
						Thread.Sleep( 10 );
					}
					// Verbose logging reports every second and normal logging every ten seconds;
					// because lastStatusTime starts at MinValue, the first pass always logs.
					if( Logger.VerboseEnabled() )
					{
						if( lastStatusTime.AddMilliseconds( 1000 ) < DateTime.Now )
						{
							Logger.Debug( "Have received " + dataReceived.ToString() + " bytes from rtp source" );
							lastStatusTime = DateTime.Now;
						}
					}
					else
					{
						if( lastStatusTime.AddMilliseconds( 10000 ) < DateTime.Now )
						{
							Logger.Debug( "Have received " + dataReceived.ToString() + " bytes from rtp source" );
							lastStatusTime = DateTime.Now;
						}
					}
				}
				Logger.Debug( "Shutting down RTP input stream" );
				this.receivingUdpClient.Close();
				this.receivingUdpClient = null;
			}
			catch( System.Exception e )
			{
				Logger.Error( e.ToString() );
				receivingUdpClient.Close();
			}
		}
	}
}
