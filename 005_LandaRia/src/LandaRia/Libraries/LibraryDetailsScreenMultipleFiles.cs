/*
 * Shows a details screen for a folder holding several video files: a list of the files, a details
 * panel for the selected one, and buttons to play, resume, delete or archive it. Initialise builds
 * the controls and the header values from the first file, and PopulateList fills the list;
 * SelectedItem refreshes the panel and rebuilds the left buttons when the selection changes. Keys,
 * clicks, button names and popup callbacks all lead to the same actions, and colour flags are
 * written to the SCHEDULED_RECORDING table. The files list, the recording field and the args table
 * are shared state that several methods overwrite. The screen registers on the event bus when
 * constructed, leaves it in Dispose, and reacts to playback-stopped and metadata-reload events.
 */
namespace LandaRia.Libraries
{
	using System.Collections;
	using System.Data.Common;
	using System;
	using System.Drawing;
	using System.IO;
	using System.Collections.Generic;
	using System.Text;
	using NorveRix;
	using NorveRix.Base;
	using NorveRix.Controls;
	using NorveRix.Utility;
	using static NorveRix.Controls.UiList;
	using static NorveRix.Controls.UiButtonList;
	using static NorveRix.SkinHelper;
	using TalneNia;
	using LandaRia.Utility;
	using LandaRia.TV;
	using Keys = NorveRix.Keys;
	using KeyEventArgs = NorveRix.KeyEventArgs;

	/// <summary>
	/// Implements the render-update, event, plugin-callback and button-list callback interfaces, so
	/// list items, the event bus, popups and the left button list can all call back into this
	/// screen.
	/// </summary>
	public class LibraryDetailsScreenMultipleFiles: NewStyleButtonListPlugin, IUpdateOnRenderElement, IEventNotification, IPluginCallback, IUiButtonListCallback
	{
		/// <summary>
		/// Receives the full path of the file the user activated, from ActivateItem or from the
		/// Play and Restart buttons.
		/// </summary>
		public interface ILibraryDetailsCallback
		{
			void LibraryDetailsCallback( string filename );
		}

		/// <summary>
		/// Initialise, LoadMetaData, Notify and the MetaData command read files[0] without a count
		/// check. A confirmed delete removes entries from this list.
		/// </summary>
		List<string> files = new List<string>();
		ILibraryDetailsCallback callback;
		/// <summary>
		/// Set by ActivateItem so that Notify can refresh this item's viewed state when playback
		/// stops; Notify then clears it.
		/// </summary>
		ListItem activatedItem;
		UiButtonList buttonList;
		UiStatic detailsStatic;
		UiElement extraBackground;
		UiElement fanArtElement;
		/// <summary>
		/// Header values built by LoadMetaData and passed to uiList and detailsStatic; OnKeyDown
		/// writes colour flags into it. SelectedItem works on detailsStatic.Args through a local
		/// variable of the same name instead.
		/// </summary>
		Hashtable args;
		/// <summary>
		/// Holds whichever recording was loaded last. PopulateList leaves the last file's recording
		/// here, while SelectedItem, Archive and the archive callback reload it for the selected
		/// file. OnKeyDown's colour commands act on whatever it holds.
		/// </summary>
		ScheduledRecording recording;

		public LibraryDetailsScreenMultipleFiles( List<string> files, IScreenPlugin returnPlugin, ILibraryDetailsCallback callback, UiElement fanArtElement ): base()
		{
			this.files = files;
			this.returnPlugin = returnPlugin;
			this.callback = callback;
			this.fanArtElement = fanArtElement;

			// Listens under the current session id; Dispose removes the same registration.
			EventBus.GetInstance().AddListener( SessionHelper.GetSID(), this );
		}

		public override void Dispose()
		{
			base.Dispose();
			EventBus.GetInstance().RemoveListener( SessionHelper.GetSID(), this );
		}

		/// <summary>
		/// Builds one list item per file. The display name starts as the file name without its
		/// extension. Metadata's subtitle replaces it, or else a stripped folder-name prefix does,
		/// and a recording's programme details override both. An empty files list leaves the list
		/// untouched.
		/// </summary>
		protected override void PopulateList()
		{
			if ( files.Count > 0 )
			{
				List<ListObject> listObjects = new List<ListObject>();
				// Every file is matched against the first file's folder name when stripping a
				// prefix.
				string directoryName = Path.GetDirectoryName( files[0] );

				// To handle a bug in .NET, which sometimes adds an extra / at the end
				if ( directoryName.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
				{
					directoryName = directoryName.Substring( 0, directoryName.Length - 1 );
				}

				// Keeps only the last path segment, so "C:\TV\My Show" becomes "My Show". With no
				// separator, LastIndexOf gives -1, and adding one keeps the whole string.
				directoryName = directoryName.Substring( directoryName.LastIndexOf( Path.DirectorySeparatorChar ) + 1 );

				foreach ( string filename in files )
				{
					string filenameOnly = Path.GetFileNameWithoutExtension(filename);
					string defaultSubtitle = filenameOnly;

					MetaDataHelper metaData = MetaDataHelper.GetMetaData( filename );
					if (!string.IsNullOrEmpty(metaData.Subtitle))
					{
						filenameOnly = metaData.Subtitle;
					}
					else // Attempt to parse out some subtitle info
					{
						// The folder name is compared with its spaces turned into dots, so folder
						// "My Show" matches file "My.Show.S01E02.Pilot".
						if ( defaultSubtitle.Length > directoryName.Length && defaultSubtitle.StartsWith( directoryName.Replace( ' ', '.' ) ) )
						{
							// Skips the folder name plus one separator character, so
							// "My.Show.S01E02.Pilot" becomes "S01E02.Pilot". An exact match with
							// no trailing separator is left out by the length test above.
							filenameOnly = defaultSubtitle.Substring( directoryName.Length + 1 );
							// Indexes 0, 3 and 6 test for the SxxExx shape; "S01E02.Pilot" has
							// 'S', 'E' and '.' there and becomes "S01E02 Pilot". The length test
							// makes sure index 6 exists.
							if ( filenameOnly.Length > 6 && filenameOnly[ 0 ] == 'S' && filenameOnly[ 3 ] == 'E' &&
							     filenameOnly[ 6 ] == '.' )
							{
								StringBuilder title = new StringBuilder( filenameOnly );
								title[ 6 ] = ' ';
								filenameOnly = title.ToString();
							}
						}
					}

					// Overwrites the shared recording field on each pass, so after the loop it
					// holds the last file's recording or null.
					recording = ScheduledRecording.LoadFromFileName( filename );
					if ( recording != null )
					{
						EPGEvent epgEvent = EPGEvent.Parse( recording.CachedEventDetails );
						if ( epgEvent != null )
						{
							// With an episode number, the title is replaced by the code alone:
							// season 1, episode 5 gives "S01E05 ", and a subtitle "Pilot" then
							// gives "S01E05 : Pilot". With episode 0 and an empty subtitle, the
							// local air date is appended in parentheses after two spaces.
							filenameOnly = epgEvent.Title;
							if ( epgEvent.Episode > 0 )
							{
								filenameOnly = "S" + epgEvent.Season.ToString( "D2" ) + "E" +
								               epgEvent.Episode.ToString( "D2" ) + " ";
							}
							if ( epgEvent.Subtitle != "" )
							{
								filenameOnly = filenameOnly + ": " + epgEvent.Subtitle;
							}
							else if ( epgEvent.Episode == 0 )
							{
								filenameOnly = filenameOnly + "  (" + epgEvent.StartTime.ToLocalTime().ToShortDateString() +
								               ")";
							}
						}
					}

					// Skin templates read these keys. @previewImage and @callbackOnRender point at
					// this screen, whose UpdateOnRenderElement later sets @previewImage, @hasImage
					// and @alreadyViewed from @file; until then both flags are false.
					ListItem item = new ListItem();
					item[ "@name" ] = filenameOnly;
					item[ "@name2" ] = filenameOnly;
					item[ "@file" ] = filename;
					item[ "@directory" ] = Path.GetDirectoryName( filename );
					item[ "@previewImage" ] = this;
					item[ "@type" ] = "item";
					item[ "@callbackOnRender" ] = this;
					item[ "@hasImage" ] = false;
					item[ "@isItem" ] = true;
					item[ "@alreadyViewed" ] = false;
					// Only files with a recording carry colour flags; other files show none.
					if ( recording == null )
					{
						item[ "@flaggedRed" ] = false;
						item[ "@flaggedGreen" ] = false;
						item[ "@flaggedYellow" ] = false;
						item[ "@flaggedBlue" ] = false;
					}
					else
					{
						item[ "@flaggedRed" ] = recording.Red;
						item[ "@flaggedGreen" ] = recording.Green;
						item[ "@flaggedYellow" ] = recording.Yellow;
						item[ "@flaggedBlue" ] = recording.Blue;
					}
					listObjects.Add( item );
				}
				// Replaces the whole list and selects index 0, so any earlier selection is lost;
				// the delete path restores the index afterwards.
				uiList.SetListObjects( listObjects, 0 );
			}
		}

		/// <summary>
		/// Fills the details panel for the selected file. Metadata comes from the file, then from
		/// its folder, and then from the recording's programme details if the folder had none
		/// either. The visible buttons are also worked out again here.
		/// </summary>
		public override void SelectedItem( ListObject selectedObject )
		{
			Logger.Debug( "SelectedItem@start" );
			base.SelectedItem( selectedObject );
			string filename = (string)selectedObject.properties[ "@file" ];
			recording = ScheduledRecording.LoadFromFileName( filename );
			MetaDataHelper metadata = MetaDataHelper.GetMetaData(
				(string)selectedObject.properties[ "@file" ] );
			if ( metadata == null || !metadata.HasMetaData )
			{
				metadata = MetaDataHelper.GetMetaData(
					Path.GetDirectoryName(
						(string)selectedObject.properties[ "@file" ] ) );
			}
			if ( metadata != null && !metadata.HasMetaData && recording != null )
			{
				EPGEvent epgEvent = EPGEvent.Parse( recording.CachedEventDetails );
				if ( epgEvent != null )
				{
					metadata.LoadFromEPGEvent( epgEvent );
				}
			}
			Hashtable args = detailsStatic.Args;
			args[ "@name" ] = metadata.Title;
			args[ "@description" ] = metadata.Description;
			args[ "@genre" ] = metadata.Genre;
			args[ "@duration" ] = metadata.Duration;
			// Falls back from subtitle to genre to year; with no subtitle and genre "Drama", the
			// panel shows "Drama".
			args[ "@subtitleOrAirDate" ] = metadata.Subtitle;
			args[ "@subtitle" ] = metadata.Subtitle;
			if ( ( metadata.Subtitle == null || metadata.Subtitle == "" ) )
			{
				if ( ( metadata.Genre != null && metadata.Genre.Length > 0 ) )
				{
					args[ "@subtitleOrAirDate" ] = metadata.Genre;
				}
				else
				{
					args[ "@subtitleOrAirDate" ] = metadata.Year;
				}
			}
			if ( recording != null )
			{
				args[ "@flaggedRed" ] = recording.Red;
				args[ "@flaggedGreen" ] = recording.Green;
				args[ "@flaggedYellow" ] = recording.Yellow;
				args[ "@flaggedBlue" ] = recording.Blue;
				// Non-recordings get an empty period so a value left by an earlier selection is
				// cleared.
				args["@period"] = DateHelper.GetPeriodDescription(recording.StartTime, recording.EndTime);
			}
			else
			{
				args[ "@flaggedRed" ] = false;
				args[ "@flaggedGreen" ] = false;
				args[ "@flaggedYellow" ] = false;
				args[ "@flaggedBlue" ] = false;
				args["@period"] = "";
			}
			Logger.Debug( "SelectedItem@mid" );

			int lastPosition = 0;
			// A non-zero saved position switches the buttons from Play to Resume and Restart.
			var playbackPosition = PlaybackPositionHelper.GetPlaybackPosition(filename, out lastPosition);
			if (recording != null)
			{
				// Prefers episode art to the poster. When neither exists, @image keeps whatever
				// earlier selections or LoadMetaData left in the table.
				var metadataEntity = MetadataManager.GetInstance().GetMetadataEntity(recording);
				if ( metadataEntity.episodeArtURL != null )
				{
					args[ "@image" ] = ImageCache.FromFile( metadataEntity.episodeArtURL );
				}
				else if ( metadataEntity.posterURL != null )
				{
					args[ "@image" ] = ImageCache.FromFile( metadataEntity.posterURL );
				}
			}

			// Enable/Disable Faves, Resume, Delete, Archive buttons
			List<string> buttonsToShow = new List<string>();
			// Builds Back, then Resume and Restart or Play, then Delete when returning to
			// Recordings2. A part-watched file reached from Recordings2 gets four buttons, so
			// @buttonCount is "4".
			buttonsToShow.Add( "Back" );
			if (playbackPosition != 0)
			{
				buttonsToShow.Add( "Resume" );
				buttonsToShow.Add( "Restart" );
			}
			else
			{
				buttonsToShow.Add("Play");
			}
			if ( returnPlugin is Recordings2 )
			{
				buttonsToShow.Add( "Delete" );
			}
			args[ "@buttonCount" ] = buttonsToShow.Count.ToString();
			// Check if we need to recreate
			bool needNewButtons = false;
			// The button list is recreated only when the count or order of names differs, so
			// moving between items with the same state keeps the existing buttons.
			if ( buttonsToShow.Count != buttonList.GetButtonNames().Count )
			{
				needNewButtons = true;
			}
			else
			{
				for ( int j = 0; j < buttonsToShow.Count; j++ )
				{
					if ( buttonsToShow[ j ] != buttonList.GetButtonNames()[ j ] )
					{
						needNewButtons = true;
						break;
					}
				}
			}
			if ( needNewButtons )
			{
				// The old list is disposed before it is replaced, and the new one starts
				// unselected, so focus falls back to whatever else is selected.
				buttonList.Dispose();
				buttonList = new UiButtonList( "PopupLeftButtonNormal", "PopupLeftButtonSelected", buttonsToShow,
				                               skinHelper, this );
				buttonList.Selected = false;
			}
			detailsStatic.Args = args;
			Logger.Debug( "SelectedItem@end" );
		}

		/// <summary>
		/// Loads the skin layout used by every control on this screen.
		/// </summary>
		protected override SkinHelper GetSkinHelper()
		{
			return new SkinHelper( "Videos\\details-multiple.xml" );
		}

		/// <summary>
		/// Names for the hidden top button strip, delivered to HandleCommand. Back and Archive are
		/// always present; Delete and MetaData depend on settings that default to true.
		/// </summary>
		protected override string[] GetButtonList()
		{
			List<string> buttonList = new List<string>();
			buttonList.Add( "Back" );
			if ( SettingsHelper.GetInstance().GetSetting( "/Settings/LibraryDirectories/AllowVideoDelete", true ) )
			{
				buttonList.Add( "Delete" );
			}
			if ( SettingsHelper.GetInstance().GetSetting( "/Settings/General/DownloadMetadata", true ) )
			{
				buttonList.Add( "MetaData" );
			}
			buttonList.Add( "Archive" );
			return buttonList.ToArray();
		}

		/// <summary>
		/// Draws the base elements, then the details panel, then the button list. A background goes
		/// in at index 0 so it is drawn first, and passed-in fan art wins over extraBackground.
		/// </summary>
		public override List<UiElement> GetRenderList()
		{
			List<UiElement> elements = base.GetRenderList();
			elements.AddRange( detailsStatic.GetRenderList() );
			elements.AddRange( buttonList.GetRenderList() );

			lock ( skinHelper )
			{
				if ( fanArtElement != null )
				{
					elements.Insert( 0, fanArtElement );
				}
				else if ( extraBackground != null )
				{
					elements.Insert( 0, extraBackground );
				}
			}
			return elements;
		}

		/// <summary>
		/// Builds the header table from the first file. Metadata comes from the file, or else from
		/// its folder. A file with metadata but no image is still marked as having one if a show
		/// image exists in the data directory. The image is chosen from folder art, a poster beside
		/// the file, the show image, and finally the recording's art.
		/// </summary>
		private void LoadMetaData()
		{
			MetaDataHelper metaData = MetaDataHelper.GetMetaData( files[ 0 ] );

			if ( metaData == null || !metaData.HasMetaData )
			{
				metaData = MetaDataHelper.GetMetaData( Path.GetDirectoryName( files[ 0 ] ) );
			}
			else if ( !metaData.HasImage ) // still check if there's a poster
			{
				string folder = Path.GetDirectoryName( files[ 0 ] );
				if ( folder.EndsWith( Path.DirectorySeparatorChar.ToString() ) ) folder = folder.Substring( 0, folder.Length - 1 );

				if ( folder.Contains("\\") )
				{
					// Keeps the leading separator, so "C:\TV\My Show" gives "\My Show", which is
					// then appended to the media\shows directory path.
					folder = folder.Substring(folder.LastIndexOf( Path.DirectorySeparatorChar ));
					String directory = SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar;

					if ( File.Exists( directory + folder + ".png" ) ) metaData.HasImage = true;
					else if ( File.Exists( directory + folder + ".jpg" ) ) metaData.HasImage = true;
				}
			}
			MetadataEntity metadataEntity = null;
			recording = ScheduledRecording.LoadFromFileName( files[ 0 ] );
			if ( recording != null )
			{
				metadataEntity = MetadataManager.GetInstance().GetMetadataEntity( recording );
			}
			// A new table is created on each call, so RELOAD_METADATA has to hand it to
			// detailsStatic again.
			args = new Hashtable();
			args[ "@timestamp" ] = DateTime.Now.ToLongTimeString();
			args[ "@name" ] = metaData.Title;
			args[ "@description" ] = metaData.Description;
			// && binds tighter than ||, so this is true when the metadata has an image, or when a
			// recording entity exists and has a poster URL.
			args[ "@hasImage" ] = metaData.HasImage || metadataEntity != null && metadataEntity.posterURL != null;
			if ( fanArtElement == null )
			{
				args[ "@hasFanArt" ] = false;
			}
			else
			{
				args[ "@hasFanArt" ] = true;
			}
			 
			// Sets @image to null first, so the key holds null when no candidate file is found.
			if ( metaData.HasImage ) 
			{
				args[ "@image" ] = null;

				string folder = Path.GetDirectoryName(files[ 0 ]);
				string folderJpg = folder + "\\folder.jpg";
				// Swaps the extension for a suffix, so "C:\TV\Show\ep1.mkv" gives
				// "C:\TV\Show\ep1-poster.jpg".
				string posterJpg = files[ 0 ].Replace(Path.GetExtension(files[ 0 ]), "-poster.jpg");

				// folder.jpg is tried first and folder.png only when it is absent; the poster is
				// tried only when neither exists.
				if ( !File.Exists( folderJpg ) )
				{
					folderJpg = folder + "\\folder.png";
				}
				

				if ( File.Exists(folderJpg))
				{
					args[ "@image" ] = ImageCache.FromFile(folderJpg);
				}
				else if ( File.Exists( posterJpg ) )
				{
					args[ "@image" ] = ImageCache.FromFile( posterJpg );
				}
				else
				{
					// Folder could be Show Name, try that instead
					if ( folder.EndsWith( Path.DirectorySeparatorChar.ToString() ) ) folder = folder.Substring( 0, folder.Length - 1 );

					if ( folder.Contains("\\") )
					{
						folder = folder.Substring(folder.LastIndexOf( Path.DirectorySeparatorChar ) );
						string directory = SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar;

						if ( File.Exists( directory + folder + ".png" ) )
						{
							args[ "@image" ] = ImageCache.FromFile( directory + folder + ".png" );
						}
						else if ( File.Exists( directory + folder + ".jpg" ) )
						{
							args[ "@image" ] = ImageCache.FromFile( directory + folder + ".jpg" );
						}
					}
				}
			}
			else if ( metadataEntity != null )
			{
				// Used only when no local image was found; episode art is preferred to the poster,
				// as in SelectedItem.
				if ( metadataEntity.posterURL != null || metadataEntity.episodeArtURL != null )
				{
					if ( metadataEntity.episodeArtURL != null )
					{
						args[ "@image" ] = ImageCache.FromFile( metadataEntity.episodeArtURL );
					}
					else
					{
						args[ "@image" ] = ImageCache.FromFile( metadataEntity.posterURL );
					}
				}
			}
		}

		/// <summary>
		/// The order matters. The skin must exist before any control, and LoadMetaData must run
		/// before uiList and detailsStatic because both are built with args. PopulateList runs
		/// last, after detailsStatic and buttonList exist, since SelectedItem reads both.
		/// </summary>
		protected override void Initialise()
		{
			initialised = true;

			skinHelper = GetSkinHelper();
			uiButtonStrip = new UiButtonStrip( "ButtonList", GetButtonList(), this, new Hashtable(), skinHelper );
			uiButtonStrip.Visible = false;
			ViewMode viewMode = ViewMode.LIST;
			// When no fan art was passed in, the folder's cached metadata is checked for a fan-art
			// URL, which is loaded through SkinHelper.FromFile.
			if ( fanArtElement == null )
			{
				var metadataEntity = MetadataManager.GetInstance().GetCachedMetadataEntity(Path.GetDirectoryName(files[ 0 ]));

				if ( metadataEntity.fanartURL != null )
				{
					NorveRix.SkinHelper.FromFile( metadataEntity.fanartURL );
				}
			}
			LoadMetaData();
			uiList = new UiList( this, "View", "Item", args, skinHelper, viewMode );
			uiList.Selected = true;
			detailsStatic = new UiStatic( "Details", args, skinHelper );
			// The initial buttons assume no saved position; SelectedItem swaps Play for Resume and
			// Restart when one exists.
			List<string> buttonsToShow = new List<string>();
			buttonsToShow.Add( "Back" );
			buttonsToShow.Add( "Play" );
			// Enable/Disable Faves, Resume, Delete, Archive buttons
			if ( returnPlugin is Recordings2 )
			{
				buttonsToShow.Add( "Delete" );
			}
			args[ "@buttonCount" ] = buttonsToShow.Count.ToString();
			buttonList = new UiButtonList( "PopupLeftButtonNormal", "PopupLeftButtonSelected", buttonsToShow, skinHelper, this );
			buttonList.Selected = false;
			PopulateList();
		}

		/// <summary>
		/// A visible strip gets the click first. A click on the hidden strip's area reveals it for
		/// 35 seconds and consumes the click. Otherwise the button list and then the base class are
		/// tried.
		/// </summary>
		public override bool OnClick( PointF location )
		{
			if ( uiButtonStrip.Visible )
			{
				if ( uiButtonStrip.Location.Contains( location ) )
				{
					if ( uiButtonStrip.OnClick( location ) )
					{
						return true;
					}
				}
			}
			if ( !uiButtonStrip.Visible )
			{
				if ( uiButtonStrip.Location.Contains( location ) )
				{
					uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds( 35 );
					return true;
				}
			}
			if ( buttonList.OnClick( location ) )
			{
				return true;
			}
			return base.OnClick( location );
		}

		/// <summary>
		/// Handles names from the top button strip. It returns false for unknown names so the
		/// caller can handle them another way.
		/// </summary>
		protected override bool HandleCommand( string command )
		{
			bool returnValue = true;
			switch ( command )
			{
				// Cycles LIST, VERTICAL_ICON, COVERS and back to LIST, then repopulates, which
				// resets the selection to the first item.
				case "View":
				{
					if ( uiList.GetViewMode() == ViewMode.LIST )
					{
						uiList.SetViewMode( ViewMode.VERTICAL_ICON );
					}
					else if ( uiList.GetViewMode() == ViewMode.VERTICAL_ICON )
					{
						uiList.SetViewMode( ViewMode.COVERS );
					}
					else if ( uiList.GetViewMode() == ViewMode.COVERS )
					{
						uiList.SetViewMode( ViewMode.LIST );
					}
					PopulateList();
					break;
				}
				// Only asks for confirmation; the file is deleted in PluginCallback when the
				// SimpleMessageBox reports "OK".
				case "Delete":
				{
					ListObject selectedObject;
					if ( ( selectedObject = uiList.GetSelectedObject() ) == null ||
					     !( selectedObject is ListItem ) )
					{
						break;
					}
					string filename = (string)selectedObject.properties[ "@file" ];
					SimpleMessageBox dlg = new SimpleMessageBox( new Hashtable
					                                                         {
					                                                        	{
					                                                        		"@message",
					                                                        		skinHelper.GetTranslation(
					                                                        			"Are you sure you want to delete:" ) + " " +
					                                                        		Path.GetFileName( filename )
					                                                        	}
					                                                         }, "OK", "Cancel", this );
					PluginHelperFactory.GetPluginHelper().ActivatePopup( dlg );
					break;
				}
				case "Back":
				{
					if ( returnPlugin is Recordings2 )
					{
						(returnPlugin as Recordings2).ReturningFromMetadata();
					}
					PluginHelperFactory.GetPluginHelper().ActivateScreen( returnPlugin );
					break;
				}
				// Returns focus to the list and hides the strip, then sends a synthetic Escape so
				// OnKeyDown goes back to the return screen.
				case "Main Menu":
				{
					uiButtonStrip.Selected = false;
					uiList.Alpha = 255;
					uiList.Selected = true;
					uiButtonStrip.VisibleUntil = DateTime.MinValue;
					OnKeyDown( new KeyEventArgs( Keys.Escape ) );
					break;
				}
				// Hides the strip by setting its expiry to the minimum time and returns focus to
				// the list without leaving the screen.
				case "Exit":
				{
					uiButtonStrip.Selected = false;
					uiList.Selected = true;
					uiList.Alpha = 255;
					uiButtonStrip.VisibleUntil = DateTime.MinValue;
					break;
				}
				// Every registered metadata plugin is searched with the full folder path.
				// searchString, the last segment, appears only in the not-found message. Results
				// open a selector popup whose choice comes back in PluginCallback.
				case "MetaData":
				{
					string filename = Path.GetDirectoryName( files[ 0 ] );
					if ( filename == ".." )
					{
						break;
					}
					// To handle a bug in .NET, which sometimes adds an extra / at the end
					if ( filename.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
					{
						filename = filename.Substring( 0, filename.Length - 1 );
					}
					string searchString = filename.Substring( filename.LastIndexOf( Path.DirectorySeparatorChar ) + 1 );
					List<MetadataSearchResult> results = new List<MetadataSearchResult>();
					Dictionary<string, IMetadataPlugin> plugins = PluginRegistry.GetInstance().GetMetadataPlugins();
					foreach ( string name in plugins.Keys )
					{
						results.AddRange( plugins[ name ].Search( filename ) );
					}
					if ( results.Count > 0 )
					{
						List<object> objects = new List<object>();
						foreach ( MetadataSearchResult result in results )
						{
							objects.Add( result );
						}
						IScreenPlugin popup = new MetadataSelectorPopup( objects );
						popup.SetPluginCallback( this );
						PluginHelperFactory.GetPluginHelper().ActivatePopup( popup );
					}
					else
					{
						PluginHelperFactory.GetPluginHelper().ShowMessage( "No shows could be found matching: " +
						                                                   searchString );
					}
					return true;
				}
				// Archiving applies only to recordings. The choices are a cancel entry, "Default",
				// and every even-indexed entry of the '~'-separated setting, stopping at the first
				// empty one. "Movies~D:\Movies~Kids~E:\Kids" adds "Movies" and "Kids". The choice
				// arrives in PluginCallback from the SimpleListPopup.
				case "Archive":
				{
					ListObject selectedObject;
					if ( ( selectedObject = uiList.GetSelectedObject() ) == null )
					{
						break;
					}
					string filename = (string)selectedObject.properties[ "@file" ];
					// Get details
					recording = ScheduledRecording.LoadFromFileName( filename );
					if ( recording == null )
					{
						break;
					}
					List<string> archiveDirectories = new List<string>();
					archiveDirectories.Add( "[Cancel - do nothing]" );
					archiveDirectories.Add( "Default" );

					string additionalDirectories =
						SettingsHelper.GetInstance().GetSetting( "/Settings/Recording/ExtraRecordingDirectories", "none" );
					if ( additionalDirectories != "none" )
					{
						string[] directories = additionalDirectories.Split( '~' );
						for ( int i = 0; i < directories.Length; i += 2 )
						{
							if ( directories[ i ] == "" )
							{
								break;
							}
							archiveDirectories.Add( directories[ i ] );
						}
					}
					SimpleListPopup popup = new SimpleListPopup( "Popups\\SelectArchive.xml", archiveDirectories);
					popup.SetPluginCallback( this );
					PluginHelperFactory.GetPluginHelper().ActivatePopup( popup );

					break;
				}
				default:
				{
					returnValue = false;
					break;
				}
			}
			return returnValue;
		}

		public override bool OnKeyDown( KeyEventArgs e )
		{
			bool handled = true;
			switch ( e.KeyCode )
			{
				case Keys.D0:
				case Keys.D1:
				case Keys.D2:
				case Keys.D3:
				case Keys.D4:
				case Keys.D5:
				case Keys.D6:
				case Keys.D7:
				case Keys.D8:
				case Keys.D9:
					{
						// Digit key codes 48 to 57 map to 0 to 9.
						int number = e.KeyValue - 48;

						if ( uiList.GetListObjects().Count > 0 )
						{
							// Jumps proportionally through the list: with 25 items, key 4 gives
							// (int)(25 / 10.0 * 4) = 10, and key 0 always gives the first item.
							uiList.SetSelectionIndex(
								(int)( uiList.GetListObjects().Count / 10.0 * number ) );
						}
						break;
					}
				// Left moves focus from the list to the buttons. From the buttons it clears their
				// focus and hands a Home key to the base class.
				case Keys.Left:
					{
						if ( uiList.Selected )
						{
							uiList.Selected = false;
							buttonList.Selected = true;
							return true;
						}
						else if ( buttonList.Selected )
						{
							buttonList.Selected = false;
							// Go to Bottom of scroller
							return base.OnKeyDown( new KeyEventArgs( NorveRix.Keys.Home ) );
						}
						else if ( uiButtonStrip.Visible )
						{
							handled = false;
						}
						break;
					}
				case Keys.Right:
					{
						if ( buttonList.Selected )
						{
							buttonList.Selected = false;
							uiList.Selected = true;
							return true;
						}
						else if ( uiButtonStrip.Visible )
						{
							handled = false;
						}
						break;
					}
				// Tells a Recordings2 return screen that it is being returned to before switching
				// back, as Back does.
				case Keys.Escape:
					{
						if ( returnPlugin is Recordings2 )
						{
							(returnPlugin as Recordings2).ReturningFromMetadata();
						}
						PluginHelperFactory.GetPluginHelper().ActivateScreen( returnPlugin );
						break;
					}
				default:
					{
						handled = false;
						break;
					}
			}
			// Colour commands work only while a recording is loaded. The key is mapped through the
			// "Recordings" command set, and the flag is toggled and saved. All four flags are then
			// copied into args for the details panel, and the toggled one into the selected list
			// item.
			if ( recording != null )
			{
				#region Colored Button Feature
				string command = CommandHelper.GetInstance().GetCommand( "Recordings", e );
				if ( command != null )
				{
					if ( command == "Red" )
					{
						ToggleRed( recording );
						handled = true;
						args[ "@flaggedRed" ] = recording.Red;
						args[ "@flaggedGreen" ] = recording.Green;
						args[ "@flaggedYellow" ] = recording.Yellow;
						args[ "@flaggedBlue" ] = recording.Blue;
						detailsStatic.Args = args;
						( (ListItem)uiList.GetSelectedObject() ).properties[ "@flaggedRed" ] = recording.Red;
					}
					else if ( command == "Green" )
					{
						ToggleGreen( recording );
						handled = true;
						args[ "@flaggedRed" ] = recording.Red;
						args[ "@flaggedGreen" ] = recording.Green;
						args[ "@flaggedYellow" ] = recording.Yellow;
						args[ "@flaggedBlue" ] = recording.Blue;
						detailsStatic.Args = args;
						( (ListItem)uiList.GetSelectedObject() ).properties[ "@flaggedGreen" ] = recording.Green;
					}
					else if ( command == "Yellow" )
					{
						ToggleYellow( recording );
						handled = true;
						args[ "@flaggedRed" ] = recording.Red;
						args[ "@flaggedGreen" ] = recording.Green;
						args[ "@flaggedYellow" ] = recording.Yellow;
						args[ "@flaggedBlue" ] = recording.Blue;
						detailsStatic.Args = args;
						( (ListItem)uiList.GetSelectedObject() ).properties[ "@flaggedYellow" ] = recording.Yellow;
					}
					else if ( command == "Blue" )
					{
						ToggleBlue( recording );
						handled = true;
						args[ "@flaggedRed" ] = recording.Red;
						args[ "@flaggedGreen" ] = recording.Green;
						args[ "@flaggedYellow" ] = recording.Yellow;
						args[ "@flaggedBlue" ] = recording.Blue;
						detailsStatic.Args = args;
						( (ListItem)uiList.GetSelectedObject() ).properties[ "@flaggedBlue" ] = recording.Blue;
					}
				}
				#endregion
			}

			// Keys not used above are offered to the focused button list, then to the focused
			// strip, and finally to the base class.
			if ( !handled && buttonList.Selected )
			{
				handled = buttonList.OnKeyDown( e );
			}
			if ( !handled && uiButtonStrip.Selected )
			{
				handled = uiButtonStrip.OnKeyDown( e );
			}
			if ( handled )
			{
				return handled;
			}
			else
			{
				return base.OnKeyDown( e );
			}
		}

		#region ItemActivated

		/// <summary>
		/// Remembers the item for the PLAYBACK_STOPPED refresh, then passes its path to the
		/// callback.
		/// </summary>
		public override void ActivateItem( ListObject selectedObject )
		{
			base.ActivateItem( selectedObject );
			activatedItem = (ListItem)selectedObject;
			this.callback.LibraryDetailsCallback( (string)selectedObject.properties[ "@file" ] );
		}

		#endregion

		/// <summary>
		/// Rendering is needed when the base class, the list or the button list asks for it.
		/// </summary>
		public override bool NeedsRendering()
		{
			bool needsRender = base.NeedsRendering();
			if ( this.uiList.NeedsRendering() )
			{
				needsRender = true;
			}
			if ( buttonList.NeedsRendering() )
			{
				needsRender = true;
			}
			return needsRender;
		}

		/// <summary>
		/// Fills a list item's thumbnail and viewed state when it is rendered. Thumbnails are
		/// searched only when the file's metadata reports an image, and the first candidate that
		/// exists and loads wins; a load failure moves on to the next. The item counts as viewed
		/// when a last playback date exists and the saved position exceeds 60. Any other error
		/// leaves the table as far as it got, and the same table is returned.
		/// </summary>
		public Hashtable UpdateOnRenderElement( Hashtable parameters )
		{
			try
			{
				string filename = (string)parameters[ "@file" ];
				MetaDataHelper metaData = MetaDataHelper.GetMetaData( filename );
				if ( metaData.HasImage )
				{
					// For "ep1.mkv" the candidates are ep1.jpg, ep1.png, ep1.bmp, ep1.thumb.png,
					// ep1.thumb.jpg, then folder.jpg and folder.png in the same folder.
					string thumbnail = filename.Replace( Path.GetExtension( filename ), ".jpg" );
					string thumbnailPng = filename.Replace( Path.GetExtension( filename ), ".png" );
					string thumbnailBmp = filename.Replace( Path.GetExtension( filename ), ".bmp" );
					string thumbnailOptimal = filename.Replace( Path.GetExtension( filename ), ".thumb.png" );
					string thumbnailOptimalJpg = filename.Replace( Path.GetExtension( filename ), ".thumb.jpg" );

					string thumbnailFolder = Path.GetDirectoryName( filename ) + "\\folder.jpg";
					string thumbnailFolderPng = Path.GetDirectoryName( filename ) + "\\folder.png";

					string[] files =
						new[] { thumbnail, thumbnailPng, thumbnailBmp, thumbnailOptimal, thumbnailOptimalJpg, thumbnailFolder, thumbnailFolderPng };

					foreach ( string file in files )
					{
						if ( File.Exists( file ) )
						{
							try
							{
								parameters[ "@previewImage" ] = ImageCache.FromFile( file );
								parameters[ "@hasImage" ] = true;
								break;
							}
							catch ( Exception )
							{
							}
						}
					}
				}
				if ( PlaybackPositionHelper.GetLastPlaybackDate( filename ) != DateTime.MinValue )
				{
					int lastPlaybackPosition = 0;
					if ( PlaybackPositionHelper.GetPlaybackPosition( filename, out lastPlaybackPosition ) > 60 )
					{
						parameters[ "@alreadyViewed" ] = true;
					}
				}
			}
			catch ( Exception )
			{
			}
			return parameters;
		}

		#region IEventNotification Members

		/// <summary>
		/// On playback stop, the render update runs again on the last activated item so its viewed
		/// flag can change. On a metadata reload, the cache is cleared for the folder (without a
		/// trailing separator) and the first file, and the header is rebuilt and handed to
		/// detailsStatic.
		/// </summary>
		public void Notify( string eventName, object eventArg )
		{
			if ( eventName == "PLAYBACK_STOPPED" )
			{
				if ( activatedItem != null )
				{
					UpdateOnRenderElement( activatedItem.properties );
				}
				activatedItem = null;
			}
			else if ( eventName == "RELOAD_METADATA" )
			{
				// Clear cached meta data
				string folder = Path.GetDirectoryName(files[ 0 ]);
				if ( folder.EndsWith( Path.DirectorySeparatorChar.ToString() ) ) folder = folder.Substring( 0, folder.Length - 1 );

				MetaDataHelper.ClearMetaDataCacheFor(folder);
				MetaDataHelper.ClearMetaDataCacheFor(files[ 0 ]);

				LoadMetaData();
				detailsStatic.Args = args;
			}
		}

		#endregion

		/// <summary>
		/// Deletes only files that exist. Exceptions from File.Delete go to the caller, whose catch
		/// reports them.
		/// </summary>
		private void DeleteFile( string filename )
		{
			if ( File.Exists( filename ) )
			{
				Logger.Debug( " -removing: " + filename );
				File.Delete( filename );
			}
		}

		#region IPluginCallback Members

		/// <summary>
		/// Handles three popups. The metadata selector downloads the chosen result on
		/// "SelectListItem" and closes on any command. The archive list archives the selected
		/// recording unless the choice is null or the cancel entry. The message box deletes the
		/// selected file on "OK".
		/// </summary>
		public void PluginCallback( object source, string command, object args )
		{
			if ( source is MetadataSelectorPopup )
			{
				if ( command == "SelectListItem" )
				{
					MetadataSearchResult result = (MetadataSearchResult)args;
					result.metadataPlugin.Download( result );
				}
				PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
			}
			else if ( source is SimpleListPopup )
			{
				string filename = (string)uiList.GetSelectedObject().properties[ "@file" ];
				// Get details
				recording = ScheduledRecording.LoadFromFileName( filename );
				if ( recording != null )
				{
					string result = (string)args;
					if ( result != null && result != "[Cancel - do nothing]")
					{
						PluginHelperFactory.GetPluginHelper().ShowMessage( "...Archiving..." );
						RecordingServiceProxy.GetInstance().ArchiveRecording(recording, result);
					}
				}
				PluginHelperFactory.GetPluginHelper().ActivatePopup( null );
			}
			else if ( source is SimpleMessageBox && command == "OK" )
			{
				string delFilename = "";
				try
				{
					// The index is saved before deletion because PopulateList resets the selection
					// to the first item.
					int index = uiList.GetSelectionIndex();
					ListObject selectedObject;
					if ( ( selectedObject = uiList.GetSelectedObject() ) != null && selectedObject is ListItem )
					{
						delFilename = (string)selectedObject.properties[ "@file" ];
						ScheduledRecording rec = ScheduledRecording.LoadFromFileName( delFilename );
						// Recordings are removed through the recording service and then their own
						// Delete, instead of a plain file delete.
						if ( rec != null )//is a recording, handle it in the same manner as a TV recording
						{
							RecordingServiceProxy.GetInstance().DeleteRecording( rec );
							rec.Delete();
						}
						else
						{
							try
							{
								File.Delete( delFilename );
								// Each extension replaces the video's own, so "ep1.ts" with "srt"
								// gives "ep1.srt" and with "logo.txt" gives "ep1.logo.txt". A
								// failure shows a message and returns before the files list is
								// updated.
								string[] secondaryExtensions = (SettingsHelper.GetInstance().GetSetting( "/Settings/General/DeleteAdditionalExtensions", "srt,txt,log,d2a,edl,csv,bat,wme,vprj,logo.txt,dvbsub,smi" ).Split( ',' ));
                                
								foreach ( string ext in secondaryExtensions )
								{
									string filename2 = delFilename.Replace( Path.GetExtension( delFilename ), "." + ext );
									DeleteFile( filename2 );
								}
								// The timing file keeps the full name, so "ep1.ts" gives
								// "ep1.ts.Timing.Info".
								DeleteFile(delFilename + ".Timing.Info");
							}
							catch ( Exception e )
							{
								PluginHelperFactory.GetPluginHelper().ShowMessage( "Unable to delete file\r\n" + e.Message );
								return;
							}
						}
						// Once the last file is gone the screen returns to its caller. Otherwise
						// the list is rebuilt and the saved selection index is restored.
						files.Remove( delFilename );
						if ( files.Count == 0 )
						{
							if ( returnPlugin is Recordings2 )
							{
								( returnPlugin as Recordings2 ).ReturningFromMetadata();
							}
							PluginHelperFactory.GetPluginHelper().ActivateScreen( returnPlugin );
							try
							{
								// Once the folder's last file is gone, the folder is removed
								// if nothing else is left in it. Failures are
								// ignored.
								Directory.Delete( Path.GetDirectoryName( delFilename ) );
							}
							catch ( Exception )
							{
								// ignore
							}
						}
						else
						{
							this.PopulateList();
							this.uiList.SetSelectionIndex( index );
						}
					}
				}
				catch ( Exception e )
				{
					Logger.Error( "Unable to delete '" + delFilename + "': " + e.ToString() );
				}
			}
		}

		#endregion

		#region ToggleColor
		/// <summary>
		/// Flips the flag in memory first, then writes 'Y' or null to the red column for this
		/// recording's oid. A database error is only logged, so the in-memory flag stays flipped,
		/// and the connection is freed in either case. The other three toggles follow the same
		/// pattern for their columns.
		/// </summary>
		private void ToggleRed( ScheduledRecording recording )
		{
			recording.Red = !recording.Red;
			DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
			DbConnection dbConn = dbHelper.GetConnection();
			try
			{
				string query = "update SCHEDULED_RECORDING set red=null where oid=@oid";
				if ( recording.Red )
				{
					query = "update SCHEDULED_RECORDING set red='Y' where oid=@oid";
				}
				ExecuteForRecording( dbHelper, dbConn, query, recording );
			}
			catch ( Exception e )
			{
				Logger.Debug( "Unexpected error updating color: " + e.ToString() );
			}
			dbHelper.FreeConnection( dbConn );
		}

		/// <summary>
		/// Same pattern as ToggleRed, for the green column.
		/// </summary>
		private void ToggleGreen( ScheduledRecording recording )
		{
			recording.Green = !recording.Green;
			DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
			DbConnection dbConn = dbHelper.GetConnection();
			try
			{
				string query = "update SCHEDULED_RECORDING set green=null where oid=@oid";
				if ( recording.Green )
				{
					query = "update SCHEDULED_RECORDING set green='Y' where oid=@oid";
				}
				ExecuteForRecording( dbHelper, dbConn, query, recording );
			}
			catch ( Exception e )
			{
				Logger.Debug( "Unexpected error updating color: " + e.ToString() );
			}
			dbHelper.FreeConnection( dbConn );
		}

		/// <summary>
		/// Same pattern as ToggleRed, for the yellow column.
		/// </summary>
		private void ToggleYellow( ScheduledRecording recording )
		{
			recording.Yellow = !recording.Yellow;
			DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
			DbConnection dbConn = dbHelper.GetConnection();
			try
			{
				string query = "update SCHEDULED_RECORDING set yellow=null where oid=@oid";
				if ( recording.Yellow )
				{
					query = "update SCHEDULED_RECORDING set yellow='Y' where oid=@oid";
				}
				ExecuteForRecording( dbHelper, dbConn, query, recording );
			}
			catch ( Exception e )
			{
				Logger.Debug( "Unexpected error updating color: " + e.ToString() );
			}
			dbHelper.FreeConnection( dbConn );
		}

		/// <summary>
		/// Same pattern as ToggleRed, for the blue column.
		/// </summary>
		private void ToggleBlue( ScheduledRecording recording )
		{
			recording.Blue = !recording.Blue;
			DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
			DbConnection dbConn = dbHelper.GetConnection();
			try
			{
				string query = "update SCHEDULED_RECORDING set blue=null where oid=@oid";
				if ( recording.Blue )
				{
					query = "update SCHEDULED_RECORDING set blue='Y' where oid=@oid";
				}
				ExecuteForRecording( dbHelper, dbConn, query, recording );
			}
			catch ( Exception e )
			{
				Logger.Debug( "Unexpected error updating color: " + e.ToString() );
			}
			dbHelper.FreeConnection( dbConn );
		}

		private static void ExecuteForRecording( DatabaseHelper dbHelper, DbConnection dbConn, string query, ScheduledRecording recording )
		{
			var dbCommand = dbHelper.CreateCommand( dbConn, query );
			var oidParameter = dbCommand.CreateParameter();
			oidParameter.ParameterName = "@oid";
			oidParameter.Value = recording.OID;
			dbCommand.Parameters.Add( oidParameter );
			dbCommand.ExecuteNonQuery();
		}
		#endregion

		#region IUiButtonListCallback Members

		/// <summary>
		/// Handles the left button list. Back matches Escape, Delete reuses HandleCommand's
		/// confirmation, and Play and Restart both activate the selected item through the callback.
		/// </summary>
		public void HandleButtonCommand(string buttonName )
		{
			switch ( buttonName )
			{
				case "Back":
				{
					if ( returnPlugin is Recordings2 )
					{
						( returnPlugin as Recordings2 ).ReturningFromMetadata();
					}
					PluginHelperFactory.GetPluginHelper().ActivateScreen( returnPlugin );
					break;
				}
				case "Delete":
				{
					HandleCommand( "Delete" );
					break;
				}
				case "Restart":
				case "Play":
				{
					this.ActivateItem( uiList.GetSelectedObject() );
					break;
				}
				case "Resume" : 
				{
					ListObject selectedObject = uiList.GetSelectedObject();
					var filePath = (string)selectedObject.properties[ "@file" ];
					int lastPosition = 0;
					// Resume reads the saved offset again and passes it to the player as
					// RESUME_FROM. For files not ending in ".ts", it also seeks the playback proxy
					// to the same offset when a proxy exists.
					int startTimeOffset = PlaybackPositionHelper.GetPlaybackPosition( filePath, out lastPosition );
					Hashtable optionalArgs = new Hashtable();
					optionalArgs[ "RESUME_FROM" ] = startTimeOffset;
					PluginHelperFactory.GetPluginHelper().PlayVideoFile( filePath, optionalArgs );
					if ( !filePath.EndsWith( ".ts" ) )
					{
						var proxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
						if ( proxy != null )
						{
							proxy.SetPosition( startTimeOffset );
						}
					}
					break;
				}
			}
		}

		#endregion
	}
}
