/*
 * Pulls an MPEG transport stream over RTSP. The constructor starts WorkerThread, which asks an
 * RTSPHelper to set up the session and return the UDP socket the RTP packets arrive on. The worker
 * keeps only MPEG2 payloads, counts gaps in RTP sequence numbers, strips the 12-byte header from
 * packets that hold whole 188-byte TS packets and passes the rest to Write. Signal queries and PID
 * additions go through the same helper, and the worker's finally block stops it.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using NorveRix;

namespace TalneNia.Shim
{
	public class InputSourceRTSP : InputSource
	{
		private RTSPHelper rtspHelper = new RTSPHelper();
		private String url = "";
		public InputSourceRTSP( String url )
		{
			this.url = url;
			Uri uri = new Uri( url );
			Logger.Debug( "RTSP input source starting" );
			workerThread = new Thread( WorkerThread );
			workerThread.Name = "InputSourceRTSP Thread";
			workerThread.IsBackground = true;
			workerThread.Start();
		}

		public String GetSignalInfo()
		{
			if( rtspHelper != null )
			{
				return( rtspHelper.GetSignalInfo() );
			}
			return( null );
		}

		public void AddPids( int[] pids )
		{
			if( rtspHelper != null )
			{
				rtspHelper.AddPids( pids );
			}
		}

		public void WorkerThread()
		{
			Int32 lastSequence = -1;
			Int32 dropped = 0;
			try
			{
				Int32 reportPeriod = 10000;
				if( Logger.VerboseEnabled() )
				{
					reportPeriod = 2500;
				}
				String reason;
				// If Open fails to connect it returns null, and the first Receive then throws into
				// the outer catch, so the helper is still stopped in finally.
				using( var udpClient = rtspHelper.Open( url, null, out reason ) )
				{
					DateTime lastStatusTime = DateTime.MinValue;
					Int64 dataReceived = 0;
					IPEndPoint endPoint = new IPEndPoint( IPAddress.Any, 0 );

					while( !shutdown )
					{
						// The helper sets a 2.5 s receive timeout on the socket it creates; a
						// timeout throws out of the loop and ends the stream.
						Byte[] buffer = udpClient.Receive( ref endPoint );
						if( buffer != null && buffer.Length > 12 )
						{
							// The low seven bits of the second RTP header byte are the payload
							// type.
							Int32 type = buffer[ 1 ] & 0x7F;
							// 33 is MPEG2
							// others represent H.264, H.265, can't work with atm
							if( type != 33 )
							{
								Logger.Debug( "Ignoring RTP payload of type: " + type );
								continue;
							}

							// The sequence number is big-endian in bytes 2 and 3. With
							// lastSequence 100 and sequence 103, dropped grows by 3; when the
							// number wraps to a smaller value, nothing is counted.
							Int32 sequence = ( buffer[ 2 ] << 8 ) | buffer[ 3 ];
							if( lastSequence != -1 && ( ( ( lastSequence + 1 ) % 65535 ) != ( sequence % 65535 ) ) && sequence > lastSequence )
							{
								dropped += sequence - lastSequence;
							}
							lastSequence = sequence;
						}
						// Only lengths of 12 plus a multiple of 188 pass, for example 1328,
						// because 1328 % 188 is 12.
						if( buffer != null && buffer.Length > 12 && ( buffer.Length % 188 ) == 12 )
						{
							Write( buffer, 12, buffer.Length - 12 );
							dataReceived += buffer.Length - 12;
						}
						if( lastStatusTime.AddMilliseconds( reportPeriod ) < DateTime.Now )
						{
							String dropInfo = "";
							if( dropped > 0 )
							{
								dropInfo = " (" + dropped.ToString() + " dropped packets)";
							}
							Logger.Debug( "Have received " + dataReceived.ToString() + " bytes from rtsp source" + dropInfo );
							lastStatusTime = DateTime.Now;
						}
					}
					Logger.Debug( "Shutting down RTSP input stream" );
				}
			}
			catch( System.Exception e )
			{
				Logger.Error( e.ToString() );
			}
			finally
			{
				// Stop sends TEARDOWN and closes the helper's sockets; its errors are ignored so
				// that shutdown finishes.
				try
				{
					rtspHelper.Stop();
				}
				catch( Exception )
				{
				}
			}
		}
	}
}
