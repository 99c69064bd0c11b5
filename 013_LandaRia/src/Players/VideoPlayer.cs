/*
 * Plays a queue of video files through a playback proxy inside a given window, showing each file's
 * metadata and loading its commercial skip points. PlayFiles records the queue and index, prefers
 * a "-decrypt.ts" sibling file, and starts the proxy. It then looks up EPG details in
 * SCHEDULED_RECORDING, shows metadata, notifies PLAYING_VIDEO and reads the .edl file.
 * HandleCommand moves to the next file when the proxy reports EC_COMPLETE, or stops at the end.
 * The filename and epgEvent fields set by PlayFiles are read later by GetMetaData,
 * LoadCommericalSkipPoints and Stop, so those depend on a successful PlayFiles call.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;
using System.Xml;

using TalneNia;

using NorveRix;
using NorveRix.Controls;

using LandaRia.Utility;

namespace LandaRia.Players
{
	public class VideoPlayer : BasePlayer, IPluginCallback
	{
    private const int EC_COMPLETE = 1;

    /// <summary>
    /// Window handle passed to the proxy factory each time a file starts.
    /// </summary>
    private IntPtr window;
		private string filename;
    /// <summary>
    /// Position in playQueue of the file now playing; HandleCommand advances it.
    /// </summary>
    private int playQueueIndex;

    /// <summary>
    /// Holds the same list object that was last passed to PlayFiles, not a copy.
    /// </summary>
    private List<string> playQueue = new List<string>();
    private EPGEvent epgEvent;

    public VideoPlayer(IntPtr window)
		{
      this.window = window;

			this.skinHelper					= new SkinHelper(@"Players\Video.xml");
    }

    /// <summary>
    /// Wraps the single file in a one-item queue so it shares the queue path.
    /// </summary>
    public bool PlayFile(string filename, out string reason)
    {
      List<string> playQueue = new List<string>();
      playQueue.Add(filename);

      return PlayFiles(playQueue, 0, out reason);
    }

    public bool PlayFiles(List<string> playQueue, out string reason)
    {
      return PlayFiles(playQueue, 0, out reason);
    }

    private bool PlayFiles(List<string> playQueue, int playQueueIndex, out string reason)
    {
      if (playQueue.Count == 0)
      {
        reason = "Playback of empty file list requested";
        return false;
      }

      // An index beyond the queue's count stops and drops the current proxy and reports the end of
      // the queue.
      if (playQueueIndex > playQueue.Count)
      {
        reason = "Reached end of play queue";

        if (playbackProxy != null)
        {
          playbackProxy.Stop();
        }
        playbackProxy = null;

        return false;
      }

      this.playQueue = playQueue;
      this.playQueueIndex = playQueueIndex;

      string filename = playQueue[playQueueIndex];

      reason = "";

      // Swaps the extension for "-decrypt.ts", e.g. "D:\TV\show.mpg" becomes
      // "D:\TV\show-decrypt.ts"; when that file exists it is played instead.
      string decryptedFilename = filename.Replace(Path.GetExtension(filename), "-decrypt.ts");

      if (File.Exists(decryptedFilename))
      {
        filename = decryptedFilename;
      }

      playbackProxy = PlaybackProxyFactory.StartVideoPlaybackProxy(window, filename, out reason);

      // The factory fills reason, so a null proxy returns false with the factory's message.
      if (playbackProxy == null)
      {
        return false;
      }

      // Stores the name actually played, so the database lookup, cover art and .edl search all use
      // the decrypted name when it was chosen.
      this.filename = filename;

      // Any lookup failure is ignored, leaving epgEvent null so GetMetaData falls back to
      // file-based details.
      try
      {        
        epgEvent = null;

        DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
        DbConnection dbConnection = databaseHelper.GetConnection();
        string tsql = "select event_details from SCHEDULED_RECORDING where filename=?";
        DbCommand dbCommand = databaseHelper.CreateCommand(dbConnection, tsql);
        dbCommand.Parameters.Add(databaseHelper.GetDatabaseParameter("@filename", System.Data.DbType.String));
        dbCommand.Parameters[0].Value										= filename;
        dbCommand.Parameters[0].DbType									= System.Data.DbType.String;
        object objReturnValue														= dbCommand.ExecuteScalar();

        if (objReturnValue is DBNull == false)
        {
          epgEvent = EPGEvent.Parse(Convert.ToString(objReturnValue));
        }

        DatabaseHelper.GetInstance().FreeConnection(dbConnection);
      }
      catch (Exception)
      { }

      ShowMetaData(GetMetaData());

      EventBus.GetInstance().Notify("PLAYING_VIDEO", filename);

      LoadCommericalSkipPoints();

      return true;
    }

    protected override Hashtable GetMetaData()
    {
      Hashtable hashTable = new Hashtable();

      hashTable["@coverArt"] = this;
      // Cover art is tried in order: same name with .jpg, then .png, then folder.jpg in the file's
      // directory, e.g. "D:\TV\ep1.jpg", "D:\TV\ep1.png", "D:\TV\folder.jpg".
      string coverArtFilename = filename.Replace(Path.GetExtension(filename), ".jpg");
      if (!File.Exists(coverArtFilename))
        coverArtFilename = filename.Replace(Path.GetExtension(filename), ".png");
      if (!File.Exists(coverArtFilename))
        coverArtFilename = filename.Substring(0, filename.LastIndexOf('\\')+1) + "folder.jpg";
      hashTable["@covertArtFileName"] = coverArtFilename;

      if (epgEvent != null)
      {
        hashTable["@title"] = epgEvent.Title;
        // A non-empty subtitle is appended, giving "Title - Subtitle".
        if (epgEvent.Subtitle != null && epgEvent.Subtitle != "")
          hashTable["@title"] = epgEvent.Title + " - " + epgEvent.Subtitle;
        hashTable["@description"] = epgEvent.Description;
      }
      else
      {
        hashTable["@title"] = Path.GetFileNameWithoutExtension(filename);
        hashTable["@description"] = "";

        try
        {
          string tvshowFilename = filename.Substring(0, filename.LastIndexOf('\\')+1) + "tvshow.nfo";
          if (File.Exists(tvshowFilename))
          {
            XmlDocument xmlDocument = new XmlDocument();
            // A null resolver keeps Load from fetching external resources referenced by the file.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(tvshowFilename);
            // A missing title or plot node makes InnerText throw before either key is set, so the
            // file-name title and empty description remain and the error is logged.
            String title = xmlDocument.SelectSingleNode("/tvshow/title").InnerText;
            String plot = xmlDocument.SelectSingleNode("/tvshow/plot").InnerText;
            hashTable["@title"] = title;
            hashTable["@description"] = plot;
          }
        }
        catch (Exception e)
        {
          Logger.Error("Unexpected error reading tvshow.nfo: " + e.ToString());
        }
      }
		    
      return hashTable;
    }

    public void LoadCommericalSkipPoints()
    {
      // The .edl file shares the played file's name up to its last dot.
      string edlFilename = filename.Substring(0, filename.LastIndexOf(".")) + ".edl";

      if (File.Exists(edlFilename))
      {
        try
        {
          StreamReader edlStreamReader = File.OpenText(edlFilename);
          if (edlStreamReader != null)
          {
            string edlLine = edlStreamReader.ReadLine();

            while (edlLine != null)
            {
              // Only lines with exactly three fields are used; two separators in a row produce an
              // empty field, so such a line has more parts and is skipped.
              string[] edlCommericalSkip = edlLine.Split(new char[2] {' ', '\t'});
              if (edlCommericalSkip.Length == 3)
              {
                try
                {
                  // Invariant parsing means "12.5 90.0 0" yields a skip from 12.5 to 90.0 whatever
                  // the system locale; a line that fails to parse is skipped alone.
                  double start = double.Parse(edlCommericalSkip[0], NumberFormatInfo.InvariantInfo);
                  double end = double.Parse(edlCommericalSkip[1], NumberFormatInfo.InvariantInfo);

                  this.commercialSkipPoints.Add(new CommercialStartEnd(start, end));
                }
                catch (Exception)
                {
                }
              }

              edlLine = edlStreamReader.ReadLine();
            }

            edlStreamReader.Close();
          }
        }
        catch (Exception)
        {
        }
      }
    }

    public void Stop(bool informController)
    {
      // Position and duration are read and saved before the proxy is stopped, truncated to whole
      // units.
      int duration = (int)(playbackProxy.GetDuration());
      int position = (int)(playbackProxy.GetPosition());

      PlaybackPositionHelper.StorePlaybackPosition(filename, position, duration);

      base.Stop();

      playbackProxy.Stop();

      // Passing false lets the queue advance to the next file without announcing PLAYBACK_STOPPED.
      if (informController)
        EventBus.GetInstance().Notify("PLAYBACK_STOPPED");
    }

    public override void Stop()
    {
      Stop(true);
    }

		public override bool HandleCommand(string command)
		{
			bool handled = true;

			switch( command )
			{
      case "DIRECTSHOWEVENT":
          uint EvCode = 0;
          uint Param1 = 0;
          int hrInreral = ((PlaybackProxyFactory)(object)playbackProxy).GetEventCode(out EvCode, out Param1);

          if (hrInreral == EC_COMPLETE)
          {
            playQueueIndex++;
            
            // More files remain: stop the current one quietly and start the next; otherwise a full
            // Stop notifies listeners.
            if (playQueueIndex < playQueue.Count)
            {
              Stop(false);
              string reason;
              PlayFiles(playQueue, playQueueIndex, out reason);
            }
            else
            {
              Stop();
            }
          }
          break;
			default :
				handled = false;
				break;
			}
      
			if (!handled)
				handled = base.HandleCommonCommands(command);
			
			return handled;
		}

		public override bool OnKeyDown(KeyEventArgs e)
		{
      // An open plugin receives every key before the player's own bindings.
      if (activePlugin != null)
      {
        activePlugin.OnKeyDown(e);
        return true;
      }

      // Do we have binding for this key?
      string command = CommandHelper.GetInstance().GetCommand("VideoPlayback",e);
      if (command != null)
      {
        // A bound command that HandleCommand rejects falls through to the Escape check below.
        if (HandleCommand(command))
          return true;
      }

      bool handled = true;

      switch (e.KeyData)
      {
        case Keys.Escape :
          // "Stop" is not matched in HandleCommand's switch, so it reaches HandleCommonCommands.
          HandleCommand("Stop");
          break;
        default :
          handled = false;
          break;
      }

      if (!handled)
        handled = base.OnKeyDown(e);
      else
      {
        // A key handled here discards any partly entered keyed value and hides its status message.
        if (keyedValue != 0)
        {
          keyedValue = 0;
          HideSmallStatusMessage();
        }
      }

      return handled;
		}

    #region IPluginCallback Members

    public void PluginCallback(object source, string command, object args)
    {
      // Closing the plugin returns keys to the player and clears the on-screen display.
      if (command == "Close")
      {
        activePlugin = null;
        ClearOSD();
      }
    }

    #endregion
  }
}
