/*
 * Keeps the web server's in-memory sessions: a session id maps to an expiry time, the client
 * address it is bound to, a login salt, optional permission flags and arbitrary per-session
 * objects. A client first gets an id and salt from CreateSession, then proves the PIN with
 * ValidateLogin by sending an MD5 over the PinMD5 setting and that salt. After that, each request
 * is checked with CheckSIDActive, which enforces the bound address, slides the expiry and can
 * reload a session from the SESSION table. Logged-in sessions are written to that table on a
 * background task, and rows untouched for seven days are deleted when the singleton is created.
 * Device ids kept in the PermanentSIDs setting can reactivate a session through ActiveFromPLC.
 */
using System;
using Newtonsoft.Json;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Security.Cryptography;
using NorveRix;

namespace TalneNia.Extend
{
    public class SecurityHelper
    {
        /// <summary>
        /// Created during type initialization, so the constructor's database cleanup runs once
        /// before first use.
        /// </summary>
        private static SecurityHelper singleton = new SecurityHelper();
        /// <summary>
        /// When true, CheckSIDActive revives expired sessions and auto-authenticates from any
        /// address, not only local ones.
        /// </summary>
        private bool allowAllAccess;
        /// <summary>
        /// Counts failed PIN logins across all addresses, with globalFailedTime holding the time of
        /// the latest failure. ValidateLogin refuses everyone above 50 recent failures, and a
        /// success resets the count.
        /// </summary>
        private int globalFailedCount;
        private DateTime globalFailedTime;

        /// <summary>
        /// Flags can be combined; HasPermission tests them with a bitwise AND, so All (65535)
        /// covers every defined flag.
        /// </summary>
        [Flags]
        public enum Permissions
        {
            None = 0,
            Watch = 1,
            Schedule = 2,
            Delete = 4,
            Settings = 128,
            All = 65535
        }

        /// <summary>
        /// Maps a session id to its expiry time. DateTime.MinValue marks a session that was created
        /// but not yet logged in, or whose last login failed.
        /// </summary>
        private Dictionary<string, DateTime> validatedSessions = new Dictionary<string, DateTime>();
        private Dictionary<string, string> validatedSessionsIP = new Dictionary<string, string>();
        /// <summary>
        /// Per-session random salt mixed into the login hash.
        /// </summary>
        private Dictionary<string, string> sessionSalt = new Dictionary<string, string>();
        /// <summary>
        /// Keys are "sid:key", so one dictionary holds every session's objects.
        /// </summary>
        private Dictionary<string, object> sessionObjects = new Dictionary<string, object>();

        /// <summary>
        /// Sessions stay valid for 240 minutes (4 hours) after their last successful check.
        /// </summary>
        private int timeoutMinutes = 240;
        /// <summary>
        /// Sessions with an entry here are limited to these flags; sessions without one pass any
        /// permission check while they are valid.
        /// </summary>
        private Dictionary<string, Permissions> sessionPermissions = new Dictionary<string, Permissions>();
        /// <summary>
        /// Maps a session id to the UTC time until which it may be used from a different address.
        /// </summary>
        private Dictionary<string, DateTime> allowOtherIPsUntil = new Dictionary<string, DateTime>();
        /// <summary>
        /// Maps a client address to its failure counter; a first failure stores 2 because the
        /// counter starts at 1.
        /// </summary>
        private Dictionary<string, int> failedLoginCounts = new Dictionary<string, int>();

        private SecurityHelper()
        {
            allowAllAccess = false;
            RemoveOldSessions();
        }
        public static SecurityHelper GetInstance()
        {
            return singleton;
        }
        public bool AllowAllAccess()
        {
            return allowAllAccess;
        }

        public void DeleteSessionObject(string sid, string key)
        {
            sessionObjects.Remove(sid + ":" + key);
        }
        /// <summary>
        /// Overwrites any earlier object for the same sid and key. Passing null leaves the key
        /// present with a null value, so HasSessionObject still returns true.
        /// </summary>
        public void SetSessionObject(string sid, string key, object o)
        {
            if (key == "child" && o == null)
            {
                Logger.Debug("SetSessionObject(" + sid + ", 'child', null)");
            }
            else
            {
                Logger.Debug("SetSessionObject(" + sid + ", 'child', NON-null)");
            }
            sessionObjects[sid + ":" + key] = o;
        }
        public bool HasSessionObject(string sid, string key)
        {
            if (sessionObjects.ContainsKey(sid + ":" + key))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns null both for a missing key and for a stored null.
        /// </summary>
        public object GetSessionObject(string sid, string key)
        {
            if (sessionObjects.ContainsKey(sid + ":" + key))
            {
                return sessionObjects[sid + ":" + key];
            }
            return null;
        }

        /// <summary>
        /// Finds sessions holding any string object that contains the device identifier. For each
        /// one whose "child" object is a running process, it asks the process to close, waits up to
        /// 45 × 200 ms (9 s), then kills it.
        /// </summary>
        public void KillPreviousSession(string clientDeviceIdentifier)
        {
            List<string> l = new List<string>();

            Logger.Debug("KillPreviousSession() called (for device: " + clientDeviceIdentifier + ")");
            foreach (string sid in sessionObjects.Keys)
            {
                string session = null;

                object o = sessionObjects[sid];
                if ((o is string) && ((string)o).Contains(clientDeviceIdentifier))
                {
                    // The session id is the part of the composite key before the first colon.
                    session = sid.Substring(0, sid.IndexOf(':'));
                    Logger.Debug("Found session of that device: " + session);

                    if (GetSessionObject(session, "child") != null)
                    {
                        Logger.Debug("Got child");
                        System.Diagnostics.Process process = (System.Diagnostics.Process)GetSessionObject(session, "child");
                        try
                        {
                            if (!process.HasExited)
                            {
                                Logger.Debug("Setting session child to null");
                                l.Add(session);
                                Logger.Debug("CloseMainWindow()");
                                process.CloseMainWindow();

                                for (int i = 0; i < 45; i++)
                                {
                                    if (process.HasExited)
                                    {
                                        Logger.Debug("child has exited");
                                        break;
                                    }
                                    Thread.Sleep(200);
                                }

                                if (!process.HasExited)
                                {
                                    Logger.Debug("child still running. Killing...");
                                    process.Kill();
                                }
                                process = null;
                            }
                            else
                            {
                                Logger.Debug("child has already exited");
                            }
                        }
                        catch (Exception e)
                        {
                        }
                    }
                }
            }

            // Clearing the child is deferred until after the loop, so the dictionary is not
            // changed while its keys are being enumerated.
            foreach (string session in l)
            {
                SetSessionObject(session, "child", null);
            }
        }

        public string CreateTempSession()
        {
            string newguid = Guid.NewGuid().ToString().Replace("-", "");
            lock (this)
            {
                string clientIP = "127.0.0.1";
                validatedSessions[newguid] = DateTime.Now.AddMinutes(timeoutMinutes);
                validatedSessionsIP[newguid] = clientIP;
            }
            return newguid;
        }

        /// <summary>
        /// Creates a session that exists but is not yet valid (expiry MinValue), plus a fresh salt
        /// the client must use for ValidateLogin.
        /// </summary>
        public string CreateSession(string clientIP)
        {
            string newguid = Guid.NewGuid().ToString().Replace("-", "");
            string sidKey = newguid;

            if (clientIP == "::1")
            {
                clientIP = "127.0.0.1";
            }

            lock (this)
            {
                validatedSessions[sidKey] = DateTime.MinValue;
                validatedSessionsIP[sidKey] = clientIP;
            }

            string salt = Guid.NewGuid().ToString();
            sessionSalt[sidKey] = salt;
            return newguid;
        }

        /// <summary>
        /// For an unknown sid, a new random value is returned and not stored, so each such call
        /// gives a different value.
        /// </summary>
        public string GetSessionSalt(string clientIP, string sid)
        {
            string sidKey = sid;
            if (sessionSalt.ContainsKey(sidKey))
            {
                return sessionSalt[sidKey];
            }

            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// With stored flags, the permission must share at least one bit: a PIN session without the
        /// settings option holds Watch|Schedule|Delete (7), so Settings (128) &amp; 7 = 0 gives
        /// false. Without stored flags, any unexpired session passes for any permission.
        /// </summary>
        public bool HasPermission(Permissions permission, Dictionary<string, string> parameters)
        {
            if (parameters.ContainsKey("sid"))
            {
                string sid = parameters["sid"];
                if (sessionPermissions.ContainsKey(sid))
                {
                    if ((permission & sessionPermissions[sid]) > 0)
                    {
                        return true;
                    }
                }
                else
                {
                    lock (this)
                    {
                        DateTime expiry;
                        if (validatedSessions.TryGetValue(sid, out expiry) && (expiry > DateTime.Now))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Guests may only watch; this overrides any flags from an earlier login.
        /// </summary>
        public void MarkSessionAsGuest(string sid)
        {
            sessionPermissions[sid] = Permissions.Watch;
        }
        /// <summary>
        /// PermanentSIDs is a comma-separated list whose entries may carry a suffix after '_'. An
        /// exact match of the whole entry activates the part before the first '_': "abc_tv"
        /// activates "abc" for 240 minutes, bound to the caller's address. Returns null when
        /// nothing matches.
        /// </summary>
        public string ActiveFromPLC(string clientIP, string sessionPLC)
        {
            if (clientIP == "::1")
            {
                clientIP = "127.0.0.1";
            }

            lock (this)
            {
                string[] permanentSids = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/PermanentSIDs", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string sid in permanentSids)
                {
                    if (sid == sessionPLC)
                    {
                        string realSid = sid.Split(new char[] { '_' })[0];
                        validatedSessions[realSid] = DateTime.Now.AddMinutes(timeoutMinutes);
                        validatedSessionsIP[realSid] = clientIP;
                        Logger.Debug("Logged in session from PLC: " + realSid);
                        return realSid;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Removes the entry by substring replacement: "a,X,b" becomes "a,b", while a trailing
        /// "a,X" becomes "a,", whose empty item the readers drop through RemoveEmptyEntries.
        /// </summary>
        public void DeactivatePLC(string clientIP, string sessionPLC)
        {
            string permanentSids = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/PermanentSIDs", "");
            if (permanentSids.Contains(sessionPLC))
            {
                permanentSids = permanentSids.Replace(sessionPLC + ",", "");
                permanentSids = permanentSids.Replace(sessionPLC, "");
                SettingsHelper.GetInstance().SetSetting("/Settings/WebServer/PermanentSIDs", permanentSids);
                SettingsHelper.GetInstance().Save();
            }
        }
        /// <summary>
        /// Drops the in-memory expiry and permissions and deletes the stored row, so
        /// LoadExistingSession has nothing to reload; the bound address entry is left in place.
        /// </summary>
        public void LogoutSession(string sid)
        {
            if (validatedSessions.ContainsKey(sid))
            {
                Logger.Debug("Logging out sid: " + sid);
                validatedSessions.Remove(sid);
            }
            if (sessionPermissions.ContainsKey(sid))
            {
                sessionPermissions.Remove(sid);
            }

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            System.Data.Common.DbConnection conn = dbHelper.GetConnection();
            try
            {
                System.Data.Common.DbCommand cmd = dbHelper.CreateCommand(conn, "DELETE from SESSION where sid = @sid");
                cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@sid", System.Data.DbType.String));
                cmd.Parameters["@sid"].Value = sid;
                cmd.Parameters["@sid"].DbType = System.Data.DbType.String;
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error removing old sessions: " + e.ToString());
            }
            dbHelper.FreeConnection(conn);
        }
        /// <summary>
        /// Marks sid valid for 240 minutes at this address. Only when sid was not known before and
        /// a device id was given is that id appended to PermanentSIDs, on a background task, so a
        /// later ActiveFromPLC call can find it.
        /// </summary>
        public void ActivateSID(string clientIP, string sid, string sessionPLC)
        {
            if (clientIP == "::1")
            {
                clientIP = "127.0.0.1";
            }

            bool newSID = false;
            lock (this)
            {
                if ((!validatedSessions.ContainsKey(sid)) && (sessionPLC != null))
                {
                    newSID = true;
                }
                validatedSessions[sid] = DateTime.Now.AddMinutes(timeoutMinutes);
                validatedSessionsIP[sid] = clientIP;
            }

            if (newSID)
            {
                System.Threading.Tasks.Task.Factory.StartNew(delegate
                {
                    string ids = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/PermanentSIDs", "");
                    bool found = false;
                    foreach (string id in ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (id == sessionPLC)
                        {
                            found = true;
                        }
                    }
                    if (found == false)
                    {
                        // For example, "" becomes "p" and "a" becomes "a,p"; an id already in the
                        // list is not added again.
                        if (ids.Length > 0)
                        {
                            ids += ",";
                        }
                        ids += sessionPLC;
                        SettingsHelper.GetInstance().SetSetting("/Settings/WebServer/PermanentSIDs", ids);
                        SettingsHelper.GetInstance().Save();
                    }
                });
            }
        }

        /// <summary>
        /// Lets sid be used from another address for the next 30 seconds and prunes grants that
        /// have run out. It locks the dictionary itself, a lock CheckSIDActive takes while already
        /// holding the instance lock.
        /// </summary>
        public void AllOtherIPs(string sid)
        {
            lock (allowOtherIPsUntil)
            {
                allowOtherIPsUntil[sid] = DateTime.UtcNow.AddSeconds(30);

                //Remove old sids
                List<string> l = new List<string>();
                foreach (string key in allowOtherIPsUntil.Keys)
                {
                    if (allowOtherIPsUntil[key] < DateTime.UtcNow)
                    {
                        l.Add(key);
                    }
                }
                foreach (string key in l)
                {
                    allowOtherIPsUntil.Remove(key);
                }
            }
        }
        public bool CheckSIDActive(string clientIP, string sid)
        {
            string sessionKey = sid;

            lock (this)
            {
                if (clientIP == "::1")
                {
                    clientIP = "127.0.0.1";
                }

                if (clientIP.StartsWith("::ffff:") && clientIP.Contains("."))
                {
                    clientIP = clientIP.Replace("::ffff:", "");
                }

                if (!validatedSessions.ContainsKey(sessionKey))
                {
                    LoadExistingSession(sid, clientIP);
                }

                if (validatedSessions.ContainsKey(sessionKey))
                {
                    if (validatedSessionsIP[sessionKey] != clientIP)
                    {
                        if (clientIP != "127.0.0.1")
                        {
                            bool reject = true;
                            lock (allowOtherIPsUntil)
                            {
                                if ((allowOtherIPsUntil.ContainsKey(sid)) && (allowOtherIPsUntil[sid] > DateTime.UtcNow))
                                {
                                    reject = false;
                                }
                            }
                            if (reject)
                            {
                                Logger.Error("Rejecting sid. Different IP address. (" + clientIP + " vs " + validatedSessionsIP[sessionKey] + ")");
                                return false;
                            }

                        }
                    }

                }

                if (validatedSessions.ContainsKey(sessionKey))
                {
                    // Only expired sessions that were once logged in are revived, unless
                    // allowAllAccess is set; a MinValue session from CreateSession or a failed
                    // login stays invalid.
                    if (((allowAllAccess || (validatedSessions[sessionKey] != DateTime.MinValue)) && (validatedSessions[sessionKey] < DateTime.Now)))
                    {
                        if (allowAllAccess || Utility.NetworkHelper.IsLocalAddress(clientIP))
                        {
                            validatedSessions[sessionKey] = DateTime.Now.AddMinutes(timeoutMinutes);
                            validatedSessionsIP[sessionKey] = clientIP;
                        }
                    }

                    // Every successful check pushes the expiry forward, so a session ends only
                    // after 240 minutes without use.
                    if (validatedSessions[sessionKey] > DateTime.Now)
                    {
                        validatedSessions[sessionKey] = DateTime.Now.AddMinutes(timeoutMinutes);
                        return true;
                    }
                }
                else if (SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/AutoAuthLocalConnections", false))
                {
                    // Unknown sids are accepted only with the AutoAuthLocalConnections setting and
                    // a local address (or allowAllAccess), and are then registered under the given
                    // id.
                    if (allowAllAccess || Utility.NetworkHelper.IsLocalAddress(clientIP))
                    {
                        validatedSessionsIP[sessionKey] = clientIP;
                        validatedSessions[sessionKey] = DateTime.Now.AddMinutes(timeoutMinutes);
                        return true;
                    }
                }
            }
            return false;
        }

        private bool ValidateWebLogin(string suppliedMD5)
        {
            return false;
        }
        /// <summary>
        /// Checks the client's PIN proof for a known session. The expected value is the uppercase
        /// hex MD5 of the ASCII string ":" + lower-cased PinMD5 setting + ":" + salt, since the
        /// username part is empty; a setting of "AB" with salt "s" hashes ":ab:s". The comparison
        /// ignores case. Remote clients also need AllowRemoteAPI and a PinMD5 value other than the
        /// built-in default.
        /// </summary>
        public bool ValidateLogin(string clientIP, string sid, string suppliedMD5)
        {
            string sessionKey = sid;

            lock (this)
            {
                if (validatedSessions.ContainsKey(sessionKey))
                {
                    if (clientIP == "::1")
                    {
                        clientIP = "127.0.0.1";
                    }
                    bool remoteAddress = !Utility.NetworkHelper.IsLocalAddress(clientIP);

                    string username = "";
                    string hash = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/PinMD5", "4A7D1ED414474E4033AC29CCB8653D9B");
                    // Requires a salt stored by CreateSession; a sid without one throws
                    // KeyNotFoundException here.
                    string salt = sessionSalt[sessionKey];
                    string stuffToHash = username.ToLower() + ":" + hash.ToLower() + ":" + salt;

                    if (remoteAddress)
                    {
                        if (!SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/AllowRemoteAPI", false))
                        {
                            Logger.Debug("Remote connection not allowed. Pin login failed.");
                            return false;
                        }
                        if (hash == "4A7D1ED414474E4033AC29CCB8653D9B")
                        {
                            Logger.Debug("Remote connection with default pin not allowed. Pin login failed.");
                            return false;
                        }
                    }

                    MD5 md5Object = new MD5CryptoServiceProvider();
                    string combinedHashStr = BitConverter.ToString(md5Object.ComputeHash(ASCIIEncoding.ASCII.GetBytes(stuffToHash))).Replace("-", "");

                    if (!SettingsHelper.GetInstance().GetSetting("/Settings/General/DisableIPTVObfuscation", false))
                    {
                        Logger.Debug(IPTVLogging.ObfuscateForLogging("Combined=" + stuffToHash));
                        Logger.Debug(IPTVLogging.ObfuscateForLogging("Calc'd MD5   =" + suppliedMD5));
                        Logger.Debug(IPTVLogging.ObfuscateForLogging("Expected MD5=" + combinedHashStr));
                    }

                    // Because the counter starts at 1 for an unknown address, the stored count
                    // after n failures is n+1. After 10 failures (stored 11) each attempt waits
                    // 2.5 s, and after 20 (stored 21) attempts are refused.
                    int failedReqCount = 1;
                    if (failedLoginCounts.ContainsKey(clientIP))
                    {
                        failedReqCount = failedLoginCounts[clientIP];
                    }
                    if (failedReqCount > 20)
                    {
                        Logger.Error("Rejecting user login attempt. More than 20 failed attempts.");
                        return false;
                    }
                    else if (failedReqCount > 10)
                    {
                        // Releases the instance lock during the delay so other requests are not
                        // blocked; the count is re-read afterwards because other attempts may have
                        // failed in the meantime.
                        Monitor.Exit(this);
                        try
                        {
                            Thread.Sleep(2500);
                        }
                        finally
                        {
                            Monitor.Enter(this);
                        }
                        failedLoginCounts.TryGetValue(clientIP, out failedReqCount);
                        if (failedReqCount > 20)
                        {
                            Logger.Error("Rejecting user login attempt. More than 20 failed attempts.");
                            return false;
                        }
                    }

                    // The lock on all addresses lasts until 15 minutes pass with no failed attempt.
                    if (globalFailedCount > 50 && globalFailedTime > DateTime.Now.AddMinutes(-15))
                    {
                        Logger.Error("Rejecting user login attempt. More than 50 failed attempts from various ipaddress");
                        return false;
                    }

                    // Success clears this address's counter and the global counter, grants 240
                    // minutes and Watch|Schedule|Delete, and adds Settings when
                    // PinLoginAllowSettings is set.
                    if (suppliedMD5.ToLower() == combinedHashStr.ToLower())
                    {
                        if (failedLoginCounts.Keys.Contains(clientIP))
                        {
                            failedLoginCounts.Remove(clientIP);
                        }
                        globalFailedCount = 0;
                        validatedSessions[sessionKey] = DateTime.Now.AddMinutes(timeoutMinutes);

                        sessionPermissions[sessionKey] = Permissions.Watch | Permissions.Schedule | Permissions.Delete;
                        if (SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/PinLoginAllowSettings", false))
                        {
                            sessionPermissions[sessionKey] = Permissions.Watch | Permissions.Schedule | Permissions.Delete | Permissions.Settings;
                        }

                        // Writes the session to the database on a background task, so the login
                        // does not wait for it.
                        System.Threading.Tasks.Task.Factory.StartNew(delegate
                        {
                            SaveSession(sid, clientIP, (int)sessionPermissions[sessionKey]);
                        });

                        return true;
                    }
                    else
                    {
                        failedReqCount++;
                        failedLoginCounts[clientIP] = failedReqCount;
                        globalFailedCount++;
                        globalFailedTime = DateTime.Now;

                        // A failed attempt also invalidates the session and rebinds it to the
                        // failing address.
                        validatedSessions[sessionKey] = DateTime.MinValue;
                        validatedSessionsIP[sessionKey] = clientIP;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Inserts a row with address and permission for a new sid, or only refreshes the timestamp
        /// of an existing one, which keeps the row from the seven-day cleanup. Errors are ignored.
        /// </summary>
        private void SaveSession(string sid, string address, int permission)
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            System.Data.Common.DbConnection conn = dbHelper.GetConnection();
            try
            {
                System.Data.Common.DbCommand cmd = dbHelper.CreateCommand(conn, "select count(*) from SESSION where sid=@sid");
                cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@sid", System.Data.DbType.String));
                cmd.Parameters["@sid"].Value = sid;
                cmd.Parameters["@sid"].DbType = System.Data.DbType.String;
                long count = (long)cmd.ExecuteScalar();
                if (count == 0)
                {
                    if (address == "::1")
                    {
                        address = "127.0.0.1";
                    }
                    System.Data.Common.DbCommand cmd2 = dbHelper.CreateCommand(conn, "insert into SESSION (sid, address, permission, timestamp) values (@sid, @address, @permission, @timestamp)");
                    cmd2.Parameters.Add(dbHelper.GetDatabaseParameter("@sid", System.Data.DbType.String));
                    cmd2.Parameters.Add(dbHelper.GetDatabaseParameter("@address", System.Data.DbType.String));
                    cmd2.Parameters.Add(dbHelper.GetDatabaseParameter("@permission", System.Data.DbType.Int32));
                    cmd2.Parameters.Add(dbHelper.GetDatabaseParameter("@timestamp", System.Data.DbType.DateTime));

                    cmd2.Parameters["@sid"].Value = sid;
                    cmd2.Parameters["@sid"].DbType = System.Data.DbType.String;
                    cmd2.Parameters["@address"].Value = address;
                    cmd2.Parameters["@address"].DbType = System.Data.DbType.String;
                    cmd2.Parameters["@permission"].Value = permission;
                    cmd2.Parameters["@permission"].DbType = System.Data.DbType.Int32;
                    cmd2.Parameters["@timestamp"].Value = DateTime.Now;
                    cmd2.Parameters["@timestamp"].DbType = System.Data.DbType.DateTime;
                    cmd2.ExecuteNonQuery();
                }
                else
                {
                    System.Data.Common.DbCommand cmd2 = dbHelper.CreateCommand(conn, "update SESSION set timestamp=@timestamp where sid=@sid");
                    cmd2.Parameters.Add(dbHelper.GetDatabaseParameter("@timestamp", System.Data.DbType.DateTime));
                    cmd2.Parameters.Add(dbHelper.GetDatabaseParameter("@sid", System.Data.DbType.String));
                    cmd2.Parameters["@timestamp"].Value = DateTime.Now;
                    cmd2.Parameters["@timestamp"].DbType = System.Data.DbType.DateTime;
                    cmd2.Parameters["@sid"].Value = sid;
                    cmd2.Parameters["@sid"].DbType = System.Data.DbType.String;
                    cmd2.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
            }
            dbHelper.FreeConnection(conn);
        }

        /// <summary>
        /// Restores a stored session only when its recorded address equals the caller's. The
        /// session then gets 240 minutes and its stored permissions, and the row's timestamp is
        /// refreshed.
        /// </summary>
        private void LoadExistingSession(string sid, string clientIP)
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            System.Data.Common.DbConnection conn = dbHelper.GetConnection();
            try
            {
                bool final = false;
                if (clientIP == "::1")
                {
                    clientIP = "127.0.0.1";
                }
                System.Data.Common.DbCommand cmd = dbHelper.CreateCommand(conn, "select * from SESSION where sid=@sid");
                cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@sid", System.Data.DbType.String));
                cmd.Parameters["@sid"].Value = sid;
                cmd.Parameters["@sid"].DbType = System.Data.DbType.String;
                System.Data.Common.DbDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    Logger.Debug("Reloading sid from persistent storage");
                    string address = reader.GetString(reader.GetOrdinal("address"));
                    Permissions permission = (Permissions)reader.GetInt32(reader.GetOrdinal("permission"));
                    if (address == clientIP)
                    {
                        Logger.Debug("session reloaded");
                        validatedSessions[sid] = DateTime.Now.AddMinutes(timeoutMinutes);
                        sessionPermissions[sid] = permission;
                        validatedSessionsIP[sid] = clientIP;
                        final = true;
                    }
                    else
                    {
                        Logger.Debug("session not reloaded (" + address + " vs " + clientIP + ")");
                    }
                }
                // Closes the reader before the update, so the connection has no open reader when
                // the second command runs.
                reader.Close();

                if (final)
                {
                    System.Data.Common.DbCommand cmd2 = null;
                    cmd2 = dbHelper.CreateCommand(conn, "UPDATE SESSION set timestamp = @timestamp where sid = @sid");
                    cmd2.Parameters.Add(dbHelper.GetDatabaseParameter("@timestamp", System.Data.DbType.DateTime));
                    cmd2.Parameters.Add(dbHelper.GetDatabaseParameter("@sid", System.Data.DbType.String));
                    cmd2.Parameters["@timestamp"].Value = DateTime.Now;
                    cmd2.Parameters["@timestamp"].DbType = System.Data.DbType.DateTime;
                    cmd2.Parameters["@sid"].Value = sid;
                    cmd2.Parameters["@sid"].DbType = System.Data.DbType.String;
                    cmd2.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
            dbHelper.FreeConnection(conn);
        }

        /// <summary>
        /// Deletes stored sessions whose timestamp is more than seven days old; called once from
        /// the constructor.
        /// </summary>
        private void RemoveOldSessions()
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            System.Data.Common.DbConnection conn = dbHelper.GetConnection();
            try
            {
                System.Data.Common.DbCommand cmd = dbHelper.CreateCommand(conn, "DELETE from SESSION where timestamp < @cutoff");
                cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@cutoff", System.Data.DbType.DateTime));
                cmd.Parameters["@cutoff"].Value = DateTime.Now.AddDays(-7);
                cmd.Parameters["@cutoff"].DbType = System.Data.DbType.DateTime;
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error removing old sessions: " + e.ToString());
            }
            dbHelper.FreeConnection(conn);
        }
    }
}
