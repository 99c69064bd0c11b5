/*
 * Shows a details popup for a TV guide event, a scheduled recording or a recurring recording, with
 * a button list of actions that fit its state. Activate runs Initialise once, which fills the
 * parameter table the skin renders and picks the commands. Button presses and mapped keys both end
 * in HandleCommand, which plays, schedules, cancels or deletes through the helper factories. It
 * then usually closes the popup with ActivatePopup(null) and raises RELOAD_RECORDINGS when the
 * recording list changed. GetImage supplies the preview picture from a file named after the show
 * title.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Collections;
using NorveRix;
using NorveRix.Controls;

using LandaRia.Utility;
using TalneNia;
using System.Threading;

namespace LandaRia.TV
{

	public class ShowDetailsPopup: IScreenPlugin, UiButtonList.IUiButtonListCallback, SkinHelper.IGetImageCallback
	{
		/// <summary>
		/// Guards Initialise so that repeated Activate calls do not rebuild the skin, background
		/// and button list.
		/// </summary>
		private bool initialised = false;
		private ScheduledRecording existingScheduledRecording = null;
		private RecurringRecording existingRecurringRecording = null;
		private UiStatic popupBackground;

		private SkinHelper skinHelper;
		private EPGEvent epgEvent;
		private UiButtonList buttonList;
		private IPluginCallback callback;

		/// <summary>
		/// When no event is given, one is parsed from the recording's cached details; this
		/// dereferences existingScheduledRecording, so at least one argument must be non-null.
		/// </summary>
		public ShowDetailsPopup( EPGEvent epgEvent, ScheduledRecording existingScheduledRecording )
		{
			this.epgEvent = epgEvent;
			this.existingScheduledRecording = existingScheduledRecording;

			if ( this.epgEvent == null )
			{
				this.epgEvent = EPGEvent.Parse( existingScheduledRecording.CachedEventDetails );
			}
		}

		/// <summary>
		/// Here a null event stays null, and Initialise then takes the title, times and channel
		/// from the recurring recording instead.
		/// </summary>
		public ShowDetailsPopup( EPGEvent epgEvent, RecurringRecording existingRecurringRecording )
		{
			this.epgEvent = epgEvent;
			this.existingRecurringRecording = existingRecurringRecording;
		}

		private void Initialise()
		{
			initialised = true;
			skinHelper = new SkinHelper( "Popups\\EventDetails.xml" );

			Hashtable parameters = new Hashtable();
			if ( epgEvent != null )
			{
				parameters[ "@title" ] = epgEvent.Title;
				parameters[ "@subtitle" ] = epgEvent.Subtitle;
				parameters[ "@description" ] = epgEvent.Description;
				// Starts as the description alone and gets the subtitle and a blank line put in
				// front only when the subtitle is non-empty, e.g. "Part 2\r\n\r\nPlot text".
				parameters[ "@subtitleDescription" ] = epgEvent.Description;
				if ( epgEvent.Subtitle != null && epgEvent.Subtitle != "" )
				{
					parameters[ "@subtitleDescription" ] = epgEvent.Subtitle + "\r\n\r\n" + epgEvent.Description;
				}
				// Times are held in UTC (compare the check against now below) and converted to
				// local time here; only the start date is shown, so an event crossing midnight
				// reads as one date with two times.
				parameters[ "@period" ] = epgEvent.StartTime.ToLocalTime().ToShortDateString() + " " + epgEvent.StartTime.ToLocalTime().ToShortTimeString() + " - " + epgEvent.EndTime.ToLocalTime().ToShortTimeString();
			}
			else if ( existingRecurringRecording != null )
			{
				parameters[ "@title" ] = existingRecurringRecording.EPGTitle;
				parameters[ "@subtitle" ] = "";
				parameters[ "@description" ] = "";
				parameters[ "@subtitleDescription" ] = "";
				parameters[ "@period" ] = existingRecurringRecording.StartTime.ToLocalTime().ToShortDateString() + " " + existingRecurringRecording.StartTime.ToLocalTime().ToShortTimeString() + " - " + existingRecurringRecording.EndTime.ToLocalTime().ToShortTimeString();
			}

			// Looks the channel up by the event's OID; if that finds nothing, a placeholder named
			// "Unknown" is used, replaced by the recurring recording's own channel when there is
			// one.
			Channel channel = null;
			if ( epgEvent != null )
			{
				channel = Channel.LoadByOID( epgEvent.ChannelOID );
			}
			if ( channel == null )
			{
				channel = new Channel();
				channel.Name = "Unknown";
				if ( existingRecurringRecording != null )
				{
					channel = existingRecurringRecording.Channel;
				}
			}

			parameters[ "@channelNumberName" ] = channel.Number.ToString() + " - " + channel.Name;
			parameters[ "@channelName" ] = channel.Name;
			parameters[ "@channelNumber" ] = channel.Number.ToString();
			parameters[ "@channelIcon" ] = channel.Icon;
			// A failed recording shows "***" and its failure reason above whatever description was
			// set earlier.
			if ( existingScheduledRecording != null && existingScheduledRecording.Status == RecordingStatus.Failed )
			{
				parameters[ "@description" ] = "***" + existingScheduledRecording.FailureReason + "\r\n\r\n" + ( string )( parameters[ "@description" ] );
			}

			// Passing this as the preview image makes the skin call back into GetImage, which
			// reads @title from the same table.
			if ( parameters.ContainsKey( "@title" ) )
			{
				parameters[ "@previewImage" ] = this;
			}

			popupBackground = new UiStatic( "ScheduleRecording", parameters, skinHelper );

			// Close is always the first button; the rest depend on whether a scheduled recording,
			// a recurring recording or only an event is shown.
			List<string> commands = new List<string>();
			commands.Add( "Close" );
			if ( existingScheduledRecording != null )
			{
				if ( existingScheduledRecording.Status == RecordingStatus.Recording || existingScheduledRecording.Status == RecordingStatus.Success )
				{
					commands.Add( "Play" );

					// Resume needs a saved position and more than 5 units still left, e.g. pos 100
					// with duration 106 leaves 6 and shows Resume, while duration 105 does not.
					int duration = 0;
					int pos = PlaybackPositionHelper.GetPlaybackPosition( existingScheduledRecording.Filename, out duration );
					if ( pos != 0 && duration - pos > 5 )
					{
						commands.Add( "Resume" );
					}
				}
				// Pending or Recording entries get Update and Cancel; every other status gets
				// Delete in place of Cancel.
				if ( existingScheduledRecording.Status == RecordingStatus.Pending || existingScheduledRecording.Status == RecordingStatus.Recording )
				{
					commands.Add( "Update" );
				}
				if ( existingScheduledRecording.Status == RecordingStatus.Pending || existingScheduledRecording.Status == RecordingStatus.Recording )
				{
					commands.Add( "Cancel" );
				}
				else
				{
					commands.Add( "Delete" );
				}
			}
			else if ( existingRecurringRecording != null )
			{
				commands.Add( "Update" );
				commands.Add( "Cancel" );
			}
			else
			{
				commands.Add( "Quick Record" );
				commands.Add( "Record" );
			}

			// Watch is offered only for an event on air now (start <= now < end, all in UTC) that
			// has no scheduled recording attached.
			DateTime now = DateTime.Now.ToUniversalTime();
			if ( epgEvent != null && epgEvent.StartTime <= now && epgEvent.EndTime > now && existingScheduledRecording == null )
			{
				commands.Add( "Watch" );

				// isRadio is cleared by the first mapping whose serviceType is neither 2 nor 10,
				// so a channel with no mappings at all also gets Listen.
				bool isRadio = true;
				foreach ( ChannelMapping mapping in channel.Mappings )
				{
					if ( mapping.serviceType != 2 && mapping.serviceType != 10 )
					{
						isRadio = false;
						break;
					}
				}
				if ( isRadio )
				{
					commands.Add( "Listen" );
				}
			}

			// The button list reports presses back through HandleButtonCommand on this object.
			buttonList = new UiButtonList( "PopupLeftButtonNormal", "PopupLeftButtonSelected", commands, skinHelper, this );
		}

		public string GetName()
		{
			return "Event Details";
		}
		
		public string GetDescription()
		{
			return GetName();
		}
		
		public void Activate()
		{
			if ( !initialised )
			{
				Initialise();
			}
		}
		
		public void Deactivate()
		{
		}
		
		/// <summary>
		/// buttonList and popupBackground exist only after Initialise, so this and the render,
		/// click and dispose methods need Activate to have run.
		/// </summary>
		public bool NeedsRendering()
		{
			return buttonList.NeedsRendering();
		}

		public List<UiElement> GetRenderList()
		{
			List<UiElement> renderList = new List<UiElement>();
			renderList.AddRange( popupBackground.GetRenderList() );
			renderList.AddRange( buttonList.GetRenderList() );
			return renderList;
		}

		public bool OnClick( PointF location )
		{
			if ( buttonList.OnClick( location ) )
			{
				return true;
			}
			return false;
		}

		public bool OnDblClick( PointF location )
		{
			return false;
		}

		public bool HandleCommand( string command )
		{
			bool handled = true;
			switch ( command )
			{
				// Escape reaches here from the key mapping in OnKeyDown.
				case "Close":
				case "Escape":
					PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
					break;
				case "Quick Record":
					// Schedules at once with RecordingQuality.Unknown and no dialog; a null result
					// is reported as no free tuner, and the popup closes either way.
					ScheduledRecording scheduledRecording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording( epgEvent, RecordingQuality.Unknown );
					if ( scheduledRecording != null )
					{
						EventBus.GetInstance().Notify( "RELOAD_RECORDINGS" );
					}
					else
					{
						PluginHelperFactory.GetPluginHelper().ShowMessage( "No tuner available for this recording" );
					}
					PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
					break;
				case "Watch":
					PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
					// The channel is loaded again by OID rather than reusing the one found in
					// Initialise.
					PluginHelperFactory.GetPluginHelper().PlayLiveTV( Channel.LoadByOID( epgEvent.ChannelOID ) );
					break;
				case "Listen":
					PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
					PluginHelperFactory.GetPluginHelper().PlayChannelAudio( Channel.LoadByOID( epgEvent.ChannelOID ) );
					break;
				case "Play":
					if ( existingScheduledRecording != null && File.Exists( existingScheduledRecording.Filename ) )
					{
						PluginHelperFactory.GetPluginHelper().PlayVideoFile( existingScheduledRecording.Filename );
					}
					PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
					break;
				case "Resume":
					if ( existingScheduledRecording != null && File.Exists( existingScheduledRecording.Filename ) )
					{
						PluginHelperFactory.GetPluginHelper().PlayVideoFile( existingScheduledRecording.Filename );

						// The saved position is read again and applied through the playback proxy
						// only after playback has started and 500 ms have passed.
						Thread.Sleep( 500 );
						int duration = 0;
						int pos = PlaybackPositionHelper.GetPlaybackPosition( existingScheduledRecording.Filename, out duration );
						PluginHelperFactory.GetPluginHelper().GetPlaybackProxy().SetPosition( pos );
					}
					PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
					break;
				// Opens ScheduleRecordingPopup in place of this one, for the recurring recording
				// when there is one and otherwise for the event and its scheduled recording,
				// passing the plugin callback on.
				case "Update":
					if ( existingRecurringRecording != null )
					{
						ScheduleRecordingPopup scheduleRecordingPopup = new ScheduleRecordingPopup( existingRecurringRecording );
						scheduleRecordingPopup.SetPluginCallback( callback );
						PluginHelperFactory.GetPluginHelper().ActivatePopup( scheduleRecordingPopup );
					}
					else
					{
						ScheduleRecordingPopup scheduleRecordingPopup = new ScheduleRecordingPopup( epgEvent, existingScheduledRecording );
						scheduleRecordingPopup.SetPluginCallback( callback );
						PluginHelperFactory.GetPluginHelper().ActivatePopup( scheduleRecordingPopup );
					}
					break;
				case "Record":
					ScheduleRecordingPopup scheduleRecordingPopup2 = new ScheduleRecordingPopup( epgEvent, null );
					scheduleRecordingPopup2.SetPluginCallback( callback );
					PluginHelperFactory.GetPluginHelper().ActivatePopup( scheduleRecordingPopup2 );
					break;
				case "Delete":
					ScheduleHelperFactory.GetScheduleHelper().DeleteRecording( existingScheduledRecording );
					PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
					EventBus.GetInstance().Notify( "RELOAD_RECORDINGS" );
					break;
				// Cancels through the schedule helper and closes the popup; a scheduled recording
				// that is not recording right now is then deleted, and a recurring one goes
				// through CancelRecurring again, before a 500 ms pause and the reload notice.
				case "Cancel":
					if ( existingRecurringRecording != null )
					{
						ScheduleHelperFactory.GetScheduleHelper().CancelRecurring( existingRecurringRecording );
					}
					else
					{
						ScheduleHelperFactory.GetScheduleHelper().CancelRecording( existingScheduledRecording );
					}
					PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
					if ( existingScheduledRecording != null && existingScheduledRecording.Status != RecordingStatus.Recording )
					{
						existingScheduledRecording.Delete();
					}
					else if ( existingRecurringRecording != null )
					{
						ScheduleHelperFactory.GetScheduleHelper().CancelRecurring( existingRecurringRecording );
					}
					Thread.Sleep( 500 );
					EventBus.GetInstance().Notify( "RELOAD_RECORDINGS" );
					break;
				case "Find All":
					break;
				default:
					handled = false;
					break;
			}
			return handled;
		}

		/// <summary>
		/// Keys are first mapped through the TVGuide command set; an unmapped key, or a command
		/// HandleCommand rejects, goes to the button list.
		/// </summary>
		public bool OnKeyDown( KeyEventArgs e )
		{
			bool handled = false;
			string command = CommandHelper.GetInstance().GetCommand( "TVGuide", e );
			if ( command != null )
			{
				handled = HandleCommand( command );
				if ( handled )
				{
					return true;
				}
			}
			handled = buttonList.OnKeyDown( e );
			return handled;
		}

		/// <summary>
		/// Wheel up and down become Up and Down key presses; a zero delta does nothing.
		/// </summary>
		public void OnMouseWheel( MouseEventArgs e )
		{
			if ( e.Delta > 0 )
			{
				OnKeyDown( new KeyEventArgs( Keys.Up ) );
			}
			else if ( e.Delta < 0 )
			{
				OnKeyDown( new KeyEventArgs( Keys.Down ) );
			}
		}

		public bool OnMouseMove( PointF location )
		{
			return false;
		}

		public void SetPluginCallback( IPluginCallback callback )
		{
			this.callback = callback;
		}

		public void Dispose()
		{
			popupBackground.Dispose();
			buttonList.Dispose();
		}

		public void HandleButtonCommand( string buttonName )
		{
			HandleCommand( buttonName );
		}

		/// <summary>
		/// Strips characters from the title, then tries .png, .jpg, .jpeg and .gif in that order
		/// under the data directory's Media\Shows folder. The first existing file that loads wins,
		/// and null means no picture; e.g. "Who? Me: Part 1" looks for "Who Me Part 1.png".
		/// </summary>
		public Image GetImage( Hashtable parameters, string name, int width, int height )
		{
			string title = ( ( string )parameters[ "@title" ] );
			title = title.Replace( "'", "" );
			title = title.Replace( "`", "" );
			title = title.Replace( ">", "" );
			title = title.Replace( "<", "" );
			title = title.Replace( ":", "" );
			title = title.Replace( "\\", "" );
			title = title.Replace( "/", "" );
			title = title.Replace( "?", "" );
			title = title.Replace( "*", "" );
			title = title.Replace( "%", "" );
			title = title.Replace( "\"", "" );
			title = title.Replace( "|", "" );
			// Only a run of three dots is removed; single dots in the title are kept.
			title = title.Replace( "...", "" );
			title = title.Trim();

			string fileName = title;
			string[] extensions = new string[] { ".png", ".jpg", ".jpeg", ".gif" };
			foreach ( string extension in extensions )
			{
				string file = SettingsHelper.GetInstance().GetDataDirectory() + "Media\\Shows\\" + fileName + extension;
				if ( System.IO.File.Exists( file ) )
				{
					Image image = ImageCache.GetInstance().GetImage( file, width, height, true, false );
					if ( image != null )
					{
						return image;
					}
				}
			}
			return null;
		}
	}
}
