/*
 * Serves vod.list from the VOD table and refreshes that table in the background. UpdateExtras
 * starts RefreshVOD unless a refresh is still running. RefreshVOD collects streams from the
 * scanners of enabled IPTV sources, then replaces every row in one transaction. Shutdown sets a
 * flag that RefreshVOD checks before each source and before storing, then waits briefly.
 * GetInstance creates a handler on first use, and each constructor call replaces the shared
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading.Tasks;
using NorveRix;
using TalneNia.Visible;

namespace TalneNia.Extend
{
    /// <summary>
    /// vod.* requests: the video on demand streams the IPTV sources offer (the VOD table), and
    /// their refresh from the sources' playlists at startup.
    /// </summary>
    public class VODRequestHandler : BaseRequestHandler
    {
        private static VODRequestHandler singleton;
        private static object singletonLock = new object();
        /// <summary>
        /// The running or last refresh; UpdateExtras tests it and Shutdown waits on it.
        /// </summary>
        private Task updateTask;
        /// <summary>
        /// Once set, RefreshVOD returns without writing anything to the table.
        /// </summary>
        private bool shuttingDown = false;

        public VODRequestHandler()
        {
            // GetInstance relies on this side effect and discards the reference that new returns.
            singleton = this;
        }

        public static VODRequestHandler GetInstance()
        {
            lock (singletonLock)
            {
                // Callers outside the request API may come first.
                if (singleton == null)
                    new VODRequestHandler();
                return singleton;
            }
        }

        public override string HandleRequest(string method, Dictionary<string, string> parameters)
        {
            switch (method)
            {
                case "vod.list":
                    return GetVODList(parameters);
            }
            // Any method other than vod.list gets null.
            return null;
        }

        /// <summary>
        /// The streams in the order stored, each with its name, group and artwork URL.
        /// </summary>
        public string GetVODList(Dictionary<string, string> parameters)
        {
            if (!SessionIsActive(parameters))
                return InvalidSessionResponse(parameters);

            List<VOD> vods = VOD.LoadAll();
            StringBuilder response = BeginResponse(parameters);
            // BeginResponse chose JSON if the buffer starts with '{'. The array follows fields
            // already written, hence the leading comma.
            if (response[0] == '{')
            {
                response.Append(",\"vod\":[");
                for (int i = 0; i < vods.Count; i++)
                {
                    response.Append(i > 0 ? "," : "").Append("{\"name\":\"").Append(EscapeForJSON(vods[i].Name)).Append("\",\"group\":\"").Append(EscapeForJSON(vods[i].GroupName));
                    response.Append("\",\"artwork\":\"").Append(EscapeForJSON(vods[i].ArtworkURL)).Append("\"}");
                }
                response.Append("]");
            }
            else
            {
                foreach (VOD vod in vods)
                {
                    response.Append("  <vod>\r\n    <name>").Append(EscapeForXML(vod.Name)).Append("</name>\r\n    <group>").Append(EscapeForXML(vod.GroupName));
                    response.Append("</group>\r\n    <artwork>").Append(EscapeForXML(vod.ArtworkURL)).Append("</artwork>\r\n  </vod>\r\n");
                }
            }
            return EndResponse(response);
        }

        /// <summary>
        /// Reads the playlist of each IPTV source in the background and stores the VOD streams
        /// they list in place of the old ones. When no playlist can be read the table is kept.
        /// </summary>
        public void UpdateExtras()
        {
            // Locking makes the check and the start one step, so two simultaneous calls can't both
            // start a refresh.
            lock (this)
            {
                if (updateTask != null && !updateTask.IsCompleted)
                    return;
                updateTask = Task.Run(() => RefreshVOD());
            }
        }

        private void RefreshVOD()
        {
            List<VOD> vods = new List<VOD>();
            // Becomes true when any scan succeeds, even one with no streams. For example, one
            // source scanning zero streams empties the table.
            bool anyRead = false;
            try
            {
                foreach (CaptureSource source in CaptureSource.LoadAll())
                {
                    if (shuttingDown)
                        return;
                    // Disabled sources and non-IPTV recorders add nothing, and they don't set
                    // anyRead.
                    if (!source.Enabled || !(source.Recorder is IPTVRecorder))
                        continue;
                    IPTVScanner scanner = (IPTVScanner)source.Recorder.GetDeviceScanner();
                    string reason;
                    // Scans with an empty parameter set. A failed scan is only logged and the loop
                    // moves on.
                    if (scanner.StartScan(new Dictionary<string, string>(), out reason))
                    {
                        anyRead = true;
                        vods.AddRange(scanner.GetVODStreams());
                    }
                    else
                    {
                        Logger.Warn("VOD streams of " + source.Name + " not read: " + reason);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any source discards everything read so far, earlier sources
                // included.
                Logger.Error("Unable to read the VOD streams: " + ex.ToString());
                return;
            }
            if (!anyRead || shuttingDown)
                return;

            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection connection = helper.GetConnection();
            try
            {
                // Delete and inserts share one transaction. A failure before Commit leaves the old
                // rows, because disposing an uncommitted transaction rolls it back.
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    DbCommand delete = helper.CreateCommand(connection, "delete from VOD");
                    delete.Transaction = transaction;
                    delete.ExecuteNonQuery();
                    DbCommand insert = helper.CreateCommand(connection, "insert into VOD (name, group_name, artwork_url, url, capture_source_oid) values (@name, @group_name, @artwork_url, @url, @capture_source_oid)");
                    insert.Transaction = transaction;
                    insert.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                    insert.Parameters.Add(helper.GetDatabaseParameter("@group_name", DbType.String));
                    insert.Parameters.Add(helper.GetDatabaseParameter("@artwork_url", DbType.String));
                    insert.Parameters.Add(helper.GetDatabaseParameter("@url", DbType.String));
                    insert.Parameters.Add(helper.GetDatabaseParameter("@capture_source_oid", DbType.Int32));
                    // One parameterised command is reused for every row, with null strings stored
                    // as "".
                    foreach (VOD vod in vods)
                    {
                        insert.Parameters["@name"].Value = vod.Name ?? "";
                        insert.Parameters["@group_name"].Value = vod.GroupName ?? "";
                        insert.Parameters["@artwork_url"].Value = vod.ArtworkURL ?? "";
                        insert.Parameters["@url"].Value = vod.URL ?? "";
                        insert.Parameters["@capture_source_oid"].Value = vod.CaptureSourceOID;
                        insert.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                Logger.Info("VOD streams updated: " + vods.Count);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to store the VOD streams: " + ex.ToString());
            }
            // Reached after success or a caught failure, so the connection always goes back to the
            // helper.
            helper.FreeConnection(connection);
        }

        /// <summary>
        /// Stops the refresh (what it read is not stored) and waits a little for it to end.
        /// </summary>
        public void Shutdown()
        {
            shuttingDown = true;
            // Copied once so the wait doesn't race a new assignment. After 2 s Shutdown returns
            // even if the task is still running.
            Task task = updateTask;
            if (task != null)
                task.Wait(2000);
        }
    }
}
