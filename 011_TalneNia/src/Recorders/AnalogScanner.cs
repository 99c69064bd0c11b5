/*
 * Builds a provisional channel list for an analog capture recorder. It pairs guide-data channels
 * with tuning XML that names the selected input pair and an optional blaster command. StartScan
 * checks the blaster path, stores the parameters and starts a background thread. That thread reads
 * the "epg" parameter and loads channels from either a lineup source or XMLTV mappings. It
 * attaches a mapping for the recorder's capture source to each channel and then sets the
 * completion flag; GetScanStatus hands out the list only once that flag is set, and StopScan sets
 * it early.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using NorveRix;
using TalneNia;
using TalneNia.Shim;
using System.Security;

namespace TalneNia.Recorders
{
	// This file is generic to support any analog dvr recorders that have both a composite and s-video input
	// input source for composite is 3,3 on all devices seen.  Used AverMedia Volar and EzMaker devices for testing
	// and confirmed they all support 3,3 for composite input and 3,0 for s-video.  You shouldn't have to make
	// changes to this file because HDPVR specific options are inside the tuning pane.
	public class AnalogScanner : ScannerBase, IChannelScanner
	{
		/// <summary>
		/// Supplies the CaptureSourceOID written into every channel mapping the worker creates.
		/// </summary>
		private AnalogRecorder recorder;
		/// <summary>
		/// Written by the worker thread or StopScan and polled by ScanComplete and GetScanStatus;
		/// StartScan resets it to false.
		/// </summary>
		private Boolean scanComplete = false;
		protected Dictionary<String, String> parameters;
		/// <summary>
		/// Replaced with a new empty list on every StartScan, then filled by the worker thread.
		/// </summary>
		protected List<Channel> provisionalChannels;
		protected Thread workerThread;
		/// <summary>
		/// Keyed by the names offered in the video_source combo; Item1 becomes the tuning
		/// &lt;input&gt; value and Item2 the &lt;audio_input&gt; value.
		/// </summary>
		protected Dictionary<String, Tuple<Int32, Int32>> inputOptions;

		public AnalogScanner( AnalogRecorder recorder )
		{
			this.recorder = recorder;
			LoadInputs();
		}

		private void LoadInputs()
		{
			// The map is rebuilt from scratch on each call, so calling this again only restores
			// the three fixed entries.
			inputOptions = new Dictionary<String, Tuple<Int32, Int32>>();
			inputOptions[ "Composite" ] = new Tuple<Int32, Int32>( 3, 3 );
			inputOptions[ "SVideo" ] = new Tuple<Int32, Int32>( 3, 0 );
			inputOptions[ "Tuner Fixed Channel" ] = new Tuple<Int32, Int32>( 3, 2 );
		}

		public List<ScannerParameter> GetScanParameters()
		{
			List<ScannerParameter> parameters = new List<ScannerParameter>();
			// The lineup names offered are whatever the lineup source already holds; if it holds
			// none, the combo is empty.
			SchedulesDirectJSONEPGSource sd = new SchedulesDirectJSONEPGSource();
			List<String> lineups = new List<String>();
			foreach( SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in sd.GetExistingLineups() )
			{
				lineups.Add( lineup.name );
			}
			ScannerParameter sdLineup = new ScannerParameter( "sd_lineup", ScannerParameterType.COMBO, lineups, false );
			parameters.Add( sdLineup );

			ScannerParameter xmltvfileParam = new ScannerParameter( "xmltv_url", ScannerParameterType.STRING, "", false );
			parameters.Add( xmltvfileParam );

			List<String> inputList = new List<String>();
			if( inputOptions == null )
			{
				inputOptions = new Dictionary<String, Tuple<Int32, Int32>>();
				LoadInputs();
			}
			// These strings must match the inputOptions keys exactly, or the worker falls back to
			// input 0 and audio input 0.
			inputList.Add( "Composite" );
			inputList.Add( "SVideo" );
			inputList.Add( "Tuner Fixed Channel" );
			ScannerParameter videoInputParam = new ScannerParameter( "video_source", ScannerParameterType.COMBO, inputList, true );
			parameters.Add( videoInputParam );

			ScannerParameter blasterParam = new ScannerParameter( "blaster", ScannerParameterType.STRING, "", true );
			parameters.Add( blasterParam );
			ScannerParameter argsParam = new ScannerParameter( "args", ScannerParameterType.STRING, "", true );
			parameters.Add( argsParam );

			return( parameters );
		}

		public List<Channel> GetScanStatus( out String status )
		{
			status = "done";
			if( scanComplete )
			{
				return( provisionalChannels );
			}
			return( new List<Channel>() );
		}

		public Boolean ScanComplete()
		{
			return( scanComplete );
		}

		/// <summary>
		/// Returns false with a reason only for a bad blaster path; every other input is accepted
		/// here, and problems surface later on the worker thread.
		/// </summary>
		public Boolean StartScan( Dictionary<String, String> parameters, out String reason )
		{
			reason = "";
			// Clearing the flag and the list before the new thread starts means a poll in between
			// sees an empty, incomplete scan rather than the previous results.
			this.scanComplete = false;
			provisionalChannels = new List<Channel>();

			if( this.workerThread != null )
			{
				try
				{
					Logger.Debug( "Killing previous iptv import" );
					this.workerThread.Abort();
				}
				catch( Exception )
				{
				}
			}
			if( parameters.ContainsKey( "blaster" ) )
			{
				String blaster = parameters[ "blaster" ];
				// An empty blaster value means no blaster and passes; a non-empty path must name
				// an existing file.
				if( blaster != "" && !File.Exists( blaster ) )
				{
					reason = "Blaster does not exist (" + blaster + ")";
					return( false );
				}
			}
			// Stored in the field because the thread entry point takes no arguments.
			this.parameters = parameters;
			this.workerThread = new Thread( WorkerThread );
			this.workerThread.Name = "HDPVR Import Thread";
			this.workerThread.IsBackground = true;
			this.workerThread.Start();
			return( true );
		}

		public void WorkerThread()
		{
			Int32 video_input = 0;
			Int32 audio_input = 0;
			// video_source must be present, or this indexer throws on the worker thread and the
			// completion flag is never set.
			String source = parameters[ "video_source" ];
			// An unknown source name keeps both inputs at 0.
			if( inputOptions != null && inputOptions.ContainsKey( source ) )
			{
				video_input = inputOptions[ source ].Item1;
				audio_input = inputOptions[ source ].Item2;
			}
			String blaster = "";
			String args = "";
			// args is read only when blaster is present, so a parameter set that carries blaster
			// must also carry args.
			if( parameters.ContainsKey( "blaster" ) )
			{
				blaster = parameters[ "blaster" ];
				args = parameters[ "args" ];
			}
			List<Channel> stations = new List<Channel>();
			// Without an epg entry, the scan finishes at once with no channels.
			if( parameters.ContainsKey( "epg" ) )
			{
				// Seeds numbers for channels whose guide data gives number 0; for example, if this
				// returns 900, the first two such XMLTV channels become 900 and 901.
				Int32 fakeChannel = NextChannelNumber();
				String epg = parameters[ "epg" ];
				if( epg.StartsWith( "schedulesdirect-" ) )
				{
					// Takes everything after the first dash, so "schedulesdirect-ABC" yields
					// "ABC", which is then matched as a substring of each lineup's uri.
					String id = epg.Substring( epg.IndexOf( '-' ) + 1 );
					SchedulesDirectJSONEPGSource source1 = new SchedulesDirectJSONEPGSource();
					foreach( SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in source1.GetExistingLineups() )
					{
						if( lineup.uri.Contains( id ) )
						{
							foreach( SchedulesDirectJSONEPGSource.SchedulesDirectMapping mapping in source1.GetChannelsForLineup( lineup ) )
							{
								Channel c = source1.CreateChannelFromMapping( mapping );

								String tuningXml = "";
								tuningXml += "<tuning>\r\n";
								tuningXml += "  <type>HDPVR</type>\r\n";
								tuningXml += "  <locator>\r\n";
								tuningXml += "    <channel>" + c.Number.ToString() + "</channel>\r\n";
								tuningXml += "    <input>" + video_input.ToString() + "</input>\r\n";
								tuningXml += "    <audio_input>" + audio_input.ToString() + "</audio_input>\r\n";
								// Escaping keeps characters such as & or < in a path or argument
								// string from breaking the tuning XML.
								tuningXml += "    <blaster_executable>" + SecurityElement.Escape( blaster ) + "</blaster_executable>\r\n";
								tuningXml += "    <blaster_args>" + SecurityElement.Escape( args ) + "</blaster_args>\r\n";
								tuningXml += "  </locator>\r\n";
								tuningXml += "</tuning>\r\n";
								ChannelMapping mappingVdr = new ChannelMapping( recorder.CaptureSourceOID, c.Number, tuningXml, 4121 );
								c.SetChannelMapping( recorder.CaptureSourceOID, mappingVdr );
								provisionalChannels.Add( c );
							}
							// Stops at the first matching lineup, so a later lineup whose uri also
							// contains the id is never read.
							break;
						}
					}
				}
				if( epg.StartsWith( "xmltv-" ) )
				{
					XmltvEPGSource source1 = new XmltvEPGSource();
					foreach( Object mapping2 in GetEPGMappings( epg ) )
					{
						Channel c2 = source1.CreateChannelFromMapping( mapping2 as XmltvEPGSource.XmltvMapping );
						// Number 0 counts as unnumbered; assigned numbers count up from the seed,
						// so no two unnumbered channels share one.
						if( c2.Number == 0 )
						{
							c2.Number = fakeChannel;
							fakeChannel++;
						}
						String tuningXml = "";
						tuningXml += "<tuning>\r\n";
						tuningXml += "  <type>HDPVR</type>\r\n";
						tuningXml += "  <locator>\r\n";
						tuningXml += "    <channel>" + c2.Number.ToString() + "</channel>\r\n";
						tuningXml += "    <input>" + video_input.ToString() + "</input>\r\n";
						tuningXml += "    <audio_input>" + audio_input.ToString() + "</audio_input>\r\n";
						tuningXml += "    <blaster_executable>" + SecurityElement.Escape( blaster ) + "</blaster_executable>\r\n";
						tuningXml += "    <blaster_args>" + SecurityElement.Escape( args ) + "</blaster_args>\r\n";
						tuningXml += "  </locator>\r\n";
						tuningXml += "</tuning>\r\n";
						ChannelMapping mappingVdr = new ChannelMapping( recorder.CaptureSourceOID, c2.Number, tuningXml, 4121 );
						c2.SetChannelMapping( recorder.CaptureSourceOID, mappingVdr );
						provisionalChannels.Add( c2 );
					}
				}
			}
			// Set only after every channel is added, so on this path GetScanStatus never returns a
			// partly filled list.
			scanComplete = true;
		}

		public void StopScan()
		{
			if( this.workerThread != null )
			{
				try
				{
					this.workerThread.Abort();
				}
				catch( Exception )
				{
				}
				this.workerThread.Join();
			}
			// Marking the scan complete after stopping lets GetScanStatus return whatever the
			// worker had added before it ended.
			scanComplete = true;
		}

		public void PreSave()
		{
		}
	}
}
