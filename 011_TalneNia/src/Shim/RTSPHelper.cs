/*
 * Drives an RTSP session to a SAT>IP style device over TCP and receives the resulting RTP stream
 * over UDP. It strips the RTP headers and passes the transport stream packets to a TSProcessor.
 * Open connects, sets up a client port pair and sends SETUP, OPTIONS, DESCRIBE and PLAY. It then
 * starts a keep-alive thread and an RTCP receive chain that records signal status; a later Open on
 * the same connection only re-issues PLAY. StartTSDelivery runs the data thread, AddPid and
 * AddPids change the stream through PLAY, and Stop sends TEARDOWN and closes everything, with
 * every RTSP exchange holding a lock on this object.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Threading;
using NorveRix;
using TalneNia.TS;
using System.IO;

namespace TalneNia.Shim
{
	public class RTSPHelper : IPIDFilter
	{
		private String url;
		private TcpClient tcpClient;
		private bool shutdown;
		private String session;
		private String contentBase;
		private Thread workerThread;
		private Thread keepAliveThread;
		private TSProcessor tsProcessor;
		private UdpClient udpClient;
		private UdpClient rtcpClient;
		/// <summary>
		/// Defaults to "1"; Send replaces it from a com.ses.streamID header, or from an SDP control
		/// line only while it is still "1".
		/// </summary>
		private String streamID = "1";
		/// <summary>
		/// Starts at 1 and rises by one after each completed exchange, giving each request its
		/// CSeq.
		/// </summary>
		private Int32 cseq = 1;
		private DateTime lastStatusTimeStamp = DateTime.MinValue;
		/// <summary>
		/// Set by Stop to wake the keep-alive wait and end that thread.
		/// </summary>
		private AutoResetEvent keepAliveWaitHandle = new AutoResetEvent( false );
		/// <summary>
		/// Cleared by Open so that the first locked report after a new session is logged at once.
		/// </summary>
		private Boolean reportedLocked;
		private String signalInfo;

		/// <summary>
		/// Sends one request and reads its response synchronously on the caller's thread, and every
		/// caller here holds the lock. A premature end of stream or a header over 2048 bytes throws
		/// IOException, and CSeq advances only when the whole exchange succeeds.
		/// </summary>
		private void Send( String message, String[] headers = null )
		{
			String request = "";
			request = request + message + " RTSP/1.0\r\n";
			request = request + "CSeq: " + cseq.ToString() + "\r\n";
			request += "User-Agent: LandaRia\r\n";
			if( message.StartsWith( "DESCRIBE" ) )
			{
				request += "Accept: application/sdp\r\n";
			}
			if( session != null )
			{
				request = request + "Session: " + session + "\r\n";
			}
			if( headers != null )
			{
				foreach( String s in headers )
				{
					request = request + s + "\r\n";
				}
			}
			request += "\r\n";
			Logger.Verbose( "\r\n" + request );

			Byte[] bytes = System.Text.Encoding.ASCII.GetBytes( request );
			NetworkStream stream = tcpClient.GetStream();
			stream.Write( bytes, 0, bytes.Length );
			Byte[] readBuffer = new Byte[ 2048 ];
			Int32 index = 0;
			DateTime lastDataTime = DateTime.Now;
			// Reads one byte at a time so nothing past the header block is consumed; any body is
			// then read from the same stream below.
			while( true )
			{
				Int32 b = stream.ReadByte();
				if( b == -1 )
				{
					Logger.Error( "unexpected end of stream" );
					throw new IOException( "unexpected end of stream" );
				}
				if( index >= readBuffer.Length )
				{
					Logger.Error( "RTSP response header too large" );
					throw new IOException( "RTSP response header too large" );
				}
				readBuffer[ index ] = ( Byte )b;

				// Stops at the CRLF CRLF that ends the headers; that final newline is left out of
				// the parsed text.
				if( index > 4 && readBuffer[ index ] == '\n' && readBuffer[ index - 1 ] == '\r' && readBuffer[ index - 2 ] == '\n' && readBuffer[ index - 3 ] == '\r' )
				{
					break;
				}
				index++;
			}
			Int32 responseLength = index;

			String s1 = Encoding.UTF8.GetString( readBuffer, 0, responseLength );
			// Splitting on both characters with empty entries removed yields one entry per header
			// line, the status line included.
			String[] lines = s1.Split( new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries );
			foreach( String line in lines )
			{
				if( line.Contains( ":" ) )
				{
					String name = line.Substring( 0, line.IndexOf( ":" ) );
					// Any leading space after the colon is kept, so header values are used as
					// received.
					String value = line.Substring( line.IndexOf( ":" ) + 1 );
					if( name == "Session" )
					{
						session = value;
						if( session.Contains( ";" ) )
						{
							// Drops parameters such as a timeout and keeps only the session id;
							// for example, "12345;timeout=60" becomes "12345".
							session = session.Substring( 0, session.IndexOf( ";" ) );
						}
					}
					else if( name == "com.ses.streamID" )
					{
						streamID = value.Trim();
					}
					else if( name == "Content-Base" )
					{
						contentBase = value;
						if( !contentBase.EndsWith( "/" ) )
						{
							contentBase = contentBase + "/";
						}
					}
					else if( name == "Content-Length" )
					{
						Logger.Verbose( "length" );
						// The body follows the header block on the stream, so it is read as soon
						// as Content-Length is seen; a short stream ends the read early and keeps
						// what arrived.
						Int32 length = Int32.Parse( value );
						MemoryStream body = new MemoryStream();
						for( Int32 i = 0; i < length; i++ )
						{
							int c = stream.ReadByte();
							if( c == -1 )
							{
								Logger.Error( "unexpected end of stream(2)" );
								break;
							}
							body.WriteByte( ( Byte )c );
						}
						String content = Encoding.UTF8.GetString( body.ToArray() );
						// For a line such as "a=control:stream=3", the id becomes "3", the text
						// after the last equals sign.
						if( streamID == "1" && content.Contains( "control:stream=" ) )
						{
							String[] elines = content.Split( new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries );
							foreach( String eline in elines )
							{
								if( eline.Contains( "control:stream=" ) )
								{
									streamID = eline.Substring( eline.LastIndexOf( "=" ) + 1 );
									break;
								}
							}
						}
						Logger.Verbose( content );
					}
				}
			}
			Logger.Verbose( "Got:\n" + s1 );
			cseq++;
		}

		/// <summary>
		/// Returns the UDP client that RTP data arrives on, or null with a reason if the TCP
		/// connect does not finish within 2.5 seconds. Other errors are logged and leave the reason
		/// empty.
		/// </summary>
		public UdpClient Open( String url, UdpClient existingClient, out String reason )
		{
			reason = "";
			this.url = url;
			UdpClient useUdpClient = existingClient;
			lock( this )
			{
				// With a live connection, the existing session is retuned by a PLAY on the new
				// URL, and the caller's client is returned unchanged.
				if( this.tcpClient != null )
				{
					try
					{
						Uri uri = new Uri( url );
						String newContentBase = "rtsp://" + uri.Authority;
						url.Replace( ":554", "" ).Replace( "/?", "/stream=streamID?" );
						// The default RTSP port 554 is removed from the URL before it is sent.
						Send( "PLAY " + url.Replace( ":554", "" ) );
						String tryit = newContentBase + "/stream=" + streamID.Trim();
						Send( "OPTIONS " + tryit );
					}
					catch( Exception e )
					{
						Logger.Error( e.ToString() );
					}
				}
				else
				{
					try
					{
						Uri uri = new Uri( url );
						if( this.tcpClient == null )
						{
							this.tcpClient = new TcpClient();
							if( !this.tcpClient.ConnectAsync( uri.Host, uri.Port ).Wait( 2500 ) )
							{
								this.tcpClient.Close();
								this.tcpClient = null;
								reason = "Failed to connect to device";
								return( null );
							}
							this.tcpClient.ReceiveTimeout = 5000;
						}
						// A fresh session never reuses the caller's client; it is closed and
						// replaced, so the new port pair is the one sent in SETUP.
						if( useUdpClient != null )
						{
							useUdpClient.Close();
							useUdpClient = null;
						}
						if( this.rtcpClient != null )
						{
							this.rtcpClient.Close();
							this.rtcpClient = null;
						}
						if( useUdpClient == null )
						{
							// Port 0 lets the system pick a free port, and RTCP takes the next
							// one; for example, RTP on 50000 and RTCP on 50001 match
							// client_port=50000-50001 in SETUP.
							useUdpClient = new UdpClient( 0 );
							useUdpClient.Client.ReceiveTimeout = 2500;
							try
							{
								Int32 port = ( ( IPEndPoint )useUdpClient.Client.LocalEndPoint ).Port + 1;
								this.rtcpClient = new UdpClient( port );
								// Status throttling restarts with each new RTCP socket.
								this.lastStatusTimeStamp = DateTime.MinValue;
								this.reportedLocked = false;
							}
							catch( Exception )
							{
							}
						}
						contentBase = "rtsp://" + uri.Authority;
						Int32 udpPort = ( ( IPEndPoint )useUdpClient.Client.LocalEndPoint ).Port;
						String[] setupHeaders = { "Transport: RTP/AVP;unicast;client_port=" + udpPort.ToString() + "-" + ( udpPort + 1 ).ToString() };
						this.Send( "SETUP " + url.Replace( ":554", "" ), setupHeaders );
						if( streamID != null )
						{
							url = contentBase + "/stream=" + streamID.Trim();
						}
						this.Send( "OPTIONS " + url );
						this.Send( "DESCRIBE " + url );
						this.Send( "PLAY " + url );
						// if we don't send regular command responses so keep alive, socket gets dumped
						keepAliveThread = new Thread( KeepAliveThread );
						keepAliveThread.Name = "RTSP Keep-Alive";
						keepAliveThread.IsBackground = true;
						keepAliveThread.Start();
						// Starts a chain of RTCP reads in which each callback posts the next one.
						rtcpClient.BeginReceive( new AsyncCallback( RTCPCallback ), null );
					}
					catch( Exception e )
					{
						Logger.Error( "Unexpected error starting RTSP: " + e.ToString() );
						if( this.tcpClient != null && !this.tcpClient.Connected )
						{
							this.tcpClient.Close();
							this.tcpClient = null;
						}
					}
				}
			}
			return( useUdpClient );
		}

		/// <summary>
		/// Parses the tuner= field of an RTCP report by position: front-end id, level, lock flag
		/// and quality.
		/// </summary>
		private void RTCPCallback( IAsyncResult ar )
		{
			try
			{
				IPEndPoint endPoint = null;
				if( rtcpClient != null )
				{
					// mess with satip datagrams, not bothering - just in case they change it on us
					byte[] msg = rtcpClient.EndReceive( ar, ref endPoint );
					String asString = System.Text.Encoding.UTF8.GetString( msg );
					// ver=1.1;src=1;tuner=1,18000,1,15,22,11953,59.72,2,15000;device=4
					String msgKey = asString.Substring( asString.IndexOf( "tuner=" ) );
					String[] words = msgKey.Substring( msgKey.IndexOf( "=" ) + 1 ).Split( new char[] { ',' } );
					String feId = words[ 0 ];
					String level = words[ 1 ];
					String locked = words[ 2 ];
					String quality = words[ 3 ];
					// Unlocked status is recorded at most once a second and locked status every
					// ten seconds, except that the first locked report after Open is recorded at
					// once.
					if( ( locked == "0" && this.lastStatusTimeStamp.AddMilliseconds( 1000 ) < DateTime.Now ) || ( locked == "1" && ( this.lastStatusTimeStamp.AddMilliseconds( 10000 ) < DateTime.Now || !reportedLocked ) ) )
					{
						Logger.Debug( "FE: " + feId + " Locked: " + locked + " Level: " + level + " Quality: " + quality );
						String info;
						if( locked == "0" )
						{
							info = "Lock: false";
						}
						else
						{
							info = "Lock: true";
						}
						info += " Level: " + level + " Quality: " + quality;
						lock( this )
						{
							this.signalInfo = info;
						}
						this.lastStatusTimeStamp = DateTime.Now;
						if( locked == "1" )
						{
							reportedLocked = true;
						}
					}
					this.rtcpClient.BeginReceive( new AsyncCallback( RTCPCallback ), null );
				}
			}
			catch( Exception )
			{
			}
		}

		/// <summary>
		/// Returns null until an RTCP report has been recorded; the lock pairs with the write in
		/// RTCPCallback.
		/// </summary>
		public String GetSignalInfo()
		{
			String ret = null;
			lock( this )
			{
				ret = this.signalInfo;
			}
			return( ret );
		}

		/// <summary>
		/// TEARDOWN goes first, while the TCP connection is still open; send failures are ignored
		/// so the rest of the shutdown always runs.
		/// </summary>
		public void Stop()
		{
			try
			{
				String sendUri = contentBase + "/stream=" + this.streamID;
				lock( this )
				{
					Send( "TEARDOWN " + sendUri );
				}
			}
			catch( Exception )
			{
			}
			StopTSDelivery();
			if( keepAliveThread != null )
			{
				// Makes WaitOne return true, which ends the keep-alive loop before the join.
				keepAliveWaitHandle.Set();
				keepAliveThread.Join();
				keepAliveThread = null;
			}
			if( tcpClient != null )
			{
				tcpClient.Close();
				tcpClient = null;
			}
			if( rtcpClient != null )
			{
				rtcpClient.Close();
				rtcpClient = null;
			}
			if( udpClient != null )
			{
				udpClient.Close();
				udpClient = null;
			}
		}

		public void Play( String url )
		{
			try
			{
				lock( this )
				{
					Send( "PLAY " + url );
				}
			}
			catch( Exception e )
			{
				System.Console.WriteLine( "unexpected error: " + e.ToString() );
			}
		}

		public void AddPid( int pid )
		{
			try
			{
				lock( this )
				{
					String sendUri = this.url.Substring( 0, this.url.IndexOf( "?" ) + 1 ) + "addpids=" + pid.ToString();
					Send( "PLAY " + sendUri );
				}
			}
			catch( Exception e )
			{
				System.Console.WriteLine( "unexpected error: " + e.ToString() );
			}
		}

		public void AddPids( int[] pids )
		{
			try
			{
				lock( this )
				{
					String sendUri = this.url.Substring( 0, this.url.IndexOf( "?" ) + 1 ) + "addpids=" + String.Join( ",", pids );
					Send( "PLAY " + sendUri );
				}
			}
			catch( Exception e )
			{
				System.Console.WriteLine( "unexpected  AddPids error: " + e.ToString() );
			}
		}

		/// <summary>
		/// Stops any running delivery first, so only one data thread at a time reads the UDP
		/// client.
		/// </summary>
		public void StartTSDelivery( TSProcessor tsProcessor, UdpClient udpClient )
		{
			if( this.workerThread != null )
			{
				StopTSDelivery();
			}
			lock( this )
			{
				this.tsProcessor = tsProcessor;
				this.udpClient = udpClient;
				if( this.workerThread == null )
				{
					this.workerThread = new Thread( WorkerThread );
					this.workerThread.Name = "RTSP Delivery Thread";
					this.workerThread.IsBackground = true;
					this.workerThread.Start();
				}
			}
		}

		public void StopTSDelivery()
		{
			if( this.workerThread != null )
			{
				lock( this )
				{
					// Clearing the processor is the worker's exit signal, which the loop checks
					// between receives.
					this.tsProcessor = null;
				}
				// you would hope that killing the thread will slow down in ts packets, but if the stream is still
				// flooding UDP we just don't have room to cancel in a timely manner
				workerThread.Join( 1000 );
			}
			// Cleared even if the join timed out; a lagging old thread ends on its own once it
			// next sees the null processor.
			this.workerThread = null;
		}

		private void KeepAliveThread()
		{
			try
			{
				// Sends OPTIONS every 20 seconds until the handle is set; a failed send ends the
				// thread quietly.
				while( !keepAliveWaitHandle.WaitOne( 20 * 1000 ) )
				{
					lock( this )
					{
						Logger.Debug( "Sending rtsp keep alive" );
						Send( "OPTIONS " + url );
					}
				}
			}
			catch( Exception )
			{
			}
		}

		private void WorkerThread()
		{
			try
			{
				FileStream realFile = null;
				IPEndPoint endPoint = new IPEndPoint( IPAddress.Any, 0 );
				while( this.tsProcessor != null )
				{
					// The lock is held across Receive, so Send callers wait for a datagram or the
					// receive timeout before their request goes out.
					lock( this )
					{
						if( this.tsProcessor != null && this.udpClient != null )
						{
							try
							{
								Byte[] buffer = this.udpClient.Receive( ref endPoint );
								// Expects a 12-byte RTP header plus whole 188-byte TS packets; for
								// example, 1328 = 12 + 7 × 188 passes, and offset 12 skips the
								// header.
								if( buffer != null && this.tsProcessor != null && buffer.Length % 188 == 12 )
								{
									if( realFile != null )
									{
										for( Int32 i = 0; i < 100; i++ )
										{
											realFile.Read( buffer, 12, buffer.Length - 12 );
											this.tsProcessor.AddData( buffer, 12, buffer.Length - 12 );
										}
									}
									else
									{
										this.tsProcessor.AddData( buffer, 12, buffer.Length - 12 );
									}
								}
							}
							catch( Exception )
							{
								// Receive timeouts land here, and the loop retries for as long as
								// the processor is set.
								Logger.Debug( "No SAT>IP data" );
							}
						}
					}
				}
				Logger.Debug( "RTSPHelper WorkerThread exiting" );
			}
			catch( Exception e )
			{
				Logger.Error( "Error in RSTP data thread: " + e.Message );
			}
		}
	}
}
