/*
 * Handles the session family of API calls, dispatched by method name: creating a session with a
 * salt, validating a login, ending a session, checking whether a session is active, reporting
 * permission flags and changing the web server password. Each handler takes the request's string
 * parameter map and returns a complete response body as a string. The body is XML by default and
 * JSON when "format" is exactly "json". Session state is held by SecurityHelper, reached through
 * its GetInstance() singleton and the inherited securityHelper field, and keyed by the sid that
 * InitiateSession hands out. Stored settings such as the password and license come from the
 * SettingsHelper singleton.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TalneNia.Extend;
using NorveRix;

namespace TalneNia.Extend
{
    public class SessionRequestHandler : BaseRequestHandler
    {
        /// <summary>
        /// Routes on the exact method string. An unrecognised method matches no case, so rValue
        /// stays null and null is returned.
        /// </summary>
        public override String HandleRequest(String method, Dictionary<string, string> parameters)
        {
            String rValue = null;

            switch (method)
            {
                case "session.initiate":
                    rValue = InitiateSession(parameters);
                    break;
                case "session.login":
                    rValue = LoginSession(parameters);
                    break;
                case "session.logout":
                    rValue = LogoutSession(parameters);
                    break;
                case "session.valid":
                    rValue = ValidSession(parameters);
                    break;
                case "session.permissions":
                    rValue = GetPermissions(parameters);
                    break;
                case "session.update.login":
                    rValue = UpdateLogin(parameters);
                    break;
            }

            return rValue;
        }

        public String InitiateSession(Dictionary<String, String> parameters)
        {
            // Both "ver" and "device" must be present before anything is logged or created; a
            // missing one yields the base invalid-arguments response.
            if (!parameters.ContainsKey("ver"))
            {
                return InvalidArgsResponse(parameters);
            }

            if (!parameters.ContainsKey("device"))
            {
                return InvalidArgsResponse(parameters);
            }

            Logger.Info("InitiateSession (device=" + parameters["device"] + ")");            
            String rValue = "";
            // Logs the thread's culture name with its short date and time patterns.
            Logger.Info("Culture: " + System.Threading.Thread.CurrentThread.CurrentCulture.Name + 
                " " + System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern +
                " " + System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortTimePattern);
            // This is an exact string comparison, so only "1.0" passes; "1", "1.00" or "2.0" all
            // get the "Version Deprecated" error and no session is created.
            if (parameters["ver"] != "1.0")
            {
                return UnexpectedErrorResponse("Version Deprecated", parameters);
            }
            else
            {
                // client_ip is read with the indexer and no presence check, so the map must
                // already contain it or a KeyNotFoundException is thrown.
                String HostAddress = parameters["client_ip"];
                String sid = SecurityHelper.GetInstance().CreateSession(HostAddress);
                // The salt is looked up for the same host and sid that were just created, and both
                // are returned to the client.
                String salt = SecurityHelper.GetInstance().GetSessionSalt(HostAddress, sid);

                // screenType is always stored, falling back to "standard" when the client sends
                // none.
                if (parameters.ContainsKey("screen_type"))
                {
                    SecurityHelper.GetInstance().SetSessionObject(sid, "screenType", parameters["screen_type"]);
                }
                else
                {
                    SecurityHelper.GetInstance().SetSessionObject(sid, "screenType", "standard");
                }

                Logger.Debug("Device: " + parameters["device"]);
                if (parameters.ContainsKey("screen_type"))
                {
                    Logger.Debug("ScreenType: " + parameters["screen_type"]);
                }
                SecurityHelper.GetInstance().SetSessionObject(sid, "device", parameters["device"]);

                // ralrevik is true only for format "json" exactly; "JSON" or any other value
                // selects XML.
                bool ralrevik = false;
                if (parameters.ContainsKey("format") && parameters["format"] == "json")
                {
                    ralrevik = true;
                }

                if (ralrevik)
                {
                    // Example: sid "abc" and salt "xyz" give {"sid":"abc","salt":"xyz"} followed
                    // by CRLF.
                    rValue = "{\"sid\":\"" + sid + "\",\"salt\":\"" + salt + "\"}\r\n";
                }
                else
                {
                    rValue += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                    rValue += "<rsp stat=\"ok\">\r\n";
                    rValue += "  <sid>" + sid + "</sid>\r\n";
                    rValue += "  <salt>" + salt + "</salt>\r\n";
                    rValue += "</rsp>\r\n";
                }
                 
            }
            return rValue;
        }

        public String UpdateLogin(Dictionary<String, String> parameters)
        {
            // Requires an active session before the password can be changed, and then both
            // "existing" and "new" parameters.
            if (SessionIsActive(parameters) != true)
            {
                return InvalidSessionResponse(parameters);
            }

            if (parameters.ContainsKey("existing") && parameters.ContainsKey("new"))
            {
                String existing = parameters["existing"];
                String newone = parameters["new"];

                // Locking on this instance keeps the compare and the set together, so two
                // concurrent change requests cannot both pass the check against the same old
                // password.
                lock (this)
                {
                    // The stored password defaults to "none" when the setting is absent, so
                    // "existing" must equal "none" in that case.
                    if (existing != SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Password", "none"))
                    {
                        // A mismatch waits one second before answering, which slows repeated wrong
                        // attempts; the lock is held during the wait.
                        Thread.Sleep(1000);
                        return InvalidArgsResponse(parameters);
                    }
                    else
                    {
                        SettingsHelper.GetInstance().SetSetting("/Settings/WebServer/Password", newone);
                        // The save runs on a background task, so the OK response is returned
                        // without waiting for it to finish.
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            SettingsHelper.GetInstance().Save();
                        });

                        return OKResponse(parameters);
                    }
                }
            }
            else
            {
                return InvalidArgsResponse(parameters);
            }

        }

        public String LogoutSession(Dictionary<String, String> parameters)
        {
            // Ends the session only when a sid is given. OK is returned either way, even with no
            // sid at all.
            if (parameters.ContainsKey("sid"))
            {
                securityHelper.LogoutSession(parameters["sid"]);
            }

            // Forces a full collection, waits for pending finalizers, then collects again so
            // objects released by those finalizers are reclaimed too.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            return OKResponse(parameters);
        }

        public String ValidSession(Dictionary<String, String> parameters)
        {
            // Gives the OK response for an active session and the invalid-session response
            // otherwise, with no other body.
            if (SessionIsActive(parameters) == true)
            {
                return OKResponse(parameters);
            }
            else
            {
                return InvalidSessionResponse(parameters);
            }
        }

        public String GetPermissions(Dictionary<String, String> parameters)
        {
            if (SessionIsActive(parameters) == false)
            {
                return InvalidSessionResponse(parameters);
            }

            bool ralrevik = false;
            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                ralrevik = true;
            }

            // Each flag comes from the shared security helper, evaluated against this request's
            // parameters.
            var allow_settings = securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters);
            var allow_watch = securityHelper.HasPermission(SecurityHelper.Permissions.Watch, parameters);
            var allow_schedule = securityHelper.HasPermission(SecurityHelper.Permissions.Schedule, parameters);
            var allow_delete = securityHelper.HasPermission(SecurityHelper.Permissions.Delete, parameters);

            var license = SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none");
            // A "RALREVIK" license turns allow_settings off whatever the permission check
            // returned.
            if (license == "RALREVIK")
            {
                allow_settings = false;
            }


            if (ralrevik)
            {
                // Optional license fields come first and each ends in a comma, so allow_delete,
                // always last, carries none. Example with license "AUGUST" and all permissions
                // true:
                // {"licensed":"AUGUST","allow_settings":true,"allow_watch":true,"allow_schedule":true,"allow_delete":true}.
                var rValue = "{\r\n";

                // Only "RALREVIK" adds a branding field; both it and "AUGUST" add licensed, and
                // any other license value adds neither.
                if (license == "RALREVIK")
                {
                    rValue += "\"branding\":\"RALREVIK\",";
                    rValue += "\"licensed\":\"RALREVIK\",";
                }
                else if (license == "AUGUST")
                {
                    rValue += "\"licensed\":\"AUGUST\",";
                }

                // bool.ToString() gives "True" or "False", which is lowered to produce JSON and
                // XML booleans.
                rValue += "\"allow_settings\":" + allow_settings.ToString().ToLower() + ",";
                rValue += "\"allow_watch\":" + allow_watch.ToString().ToLower() + ",";
                rValue += "\"allow_schedule\":" + allow_schedule.ToString().ToLower() + ",";
                rValue += "\"allow_delete\":" + allow_delete.ToString().ToLower();
                rValue += "}\r\n";
                return rValue;
            }
            else
            {
                // The XML form mirrors the JSON fields, except that it has no branding element.
                String rValue = "";
                rValue += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                rValue += "<rsp stat=\"ok\">\r\n";

                if (license == "RALREVIK")
                {
                    rValue += "  <licensed>RALREVIK</licensed>\r\n";
                }
                else if (license == "AUGUST")
                {
                    rValue += "  <licensed>AUGUST</licensed>\r\n";
                }

                rValue += "  <allow_settings>" + allow_settings.ToString().ToLower() + "</allow_settings>\r\n";
                rValue += "  <allow_watch>" + allow_watch.ToString().ToLower() + "</allow_watch>\r\n";
                rValue += "  <allow_schedule>" + allow_schedule.ToString().ToLower() + "</allow_schedule>\r\n";
                rValue += "  <allow_delete>" + allow_delete.ToString().ToLower() + "</allow_delete>\r\n";
                rValue += "</rsp>\r\n";
                return rValue;
            }
        }



        public String LoginSession(Dictionary<String, String> parameters)
        {
            // Both sid and md5 are required; if either is missing, control falls through to the
            // "Login Failed" response.
            if (parameters.ContainsKey("sid") && parameters.ContainsKey("md5"))
            {
                String sid = parameters["sid"];
                String md5 = parameters["md5"];
                String HostAddress = parameters["client_ip"];

                Logger.Info("LoginSession()");

                // Validation is tied to the client address as well as the sid and hash.
                if (SecurityHelper.GetInstance().ValidateLogin(HostAddress, sid, md5) == true)
                {
                    if (parameters.ContainsKey("u"))
                    {
                        // KillPreviousSession runs with the "u" value before that value is stored
                        // on this session under CLIENT-DEVICE-INDENTIFER, so the earlier-session
                        // handling happens before the new session is tagged.
                        SecurityHelper.GetInstance().KillPreviousSession(parameters["u"]);
                        SecurityHelper.GetInstance().SetSessionObject(sid, "CLIENT-DEVICE-INDENTIFER", parameters["u"]);
                    }

                    bool ralrevik = false;
                    if (parameters.ContainsKey("format") && parameters["format"] == "json")
                    {
                        ralrevik = true;
                    }

                    var allow_settings = securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters);
                    var allow_watch = securityHelper.HasPermission(SecurityHelper.Permissions.Watch, parameters);
                    var allow_schedule = securityHelper.HasPermission(SecurityHelper.Permissions.Schedule, parameters);
                    var allow_delete = securityHelper.HasPermission(SecurityHelper.Permissions.Delete, parameters);
                    var license = SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none");
                    // donator is true when LicenseHelper.VerifyData returns non-null for the
                    // stored license; the two named licenses below override it to false.
                    var donator = TalneNia.Utility.LicenseHelper.VerifyData(license) != null;
                    // This makes the markers mutually exclusive: a "RALREVIK" or "AUGUST" license
                    // reports as licensed, never as donator.
                    if (license == "RALREVIK" || license == "AUGUST")
                    {
                        donator = false;
                    }

                    if (ralrevik)
                    {
                        var rValue = "{\r\n";
                        rValue += "\"stat\": \"ok\",";
                        rValue += "\"sid\": \"" + sid + "\",";
                        // Only one marker is written, checked in order donator, then "RALREVIK",
                        // then "AUGUST".
                        if (donator)
                        {
                            rValue += "\"donator\":true,";
                        }
                        else if (license == "RALREVIK")
                        {
                            rValue += "\"licensed\":\"RALREVIK\",";
                        }
                        else if (license == "AUGUST")
                        {
                            rValue += "\"licensed\":\"AUGUST\",";
                        }
                        rValue += "\"allow_settings\":" + allow_settings.ToString().ToLower() + ",";
                        rValue += "\"allow_watch\":" + allow_watch.ToString().ToLower() + ",";
                        rValue += "\"allow_schedule\":" + allow_schedule.ToString().ToLower() + ",";
                        rValue += "\"allow_delete\":" + allow_delete.ToString().ToLower();
                        rValue += "}\r\n";
                        return rValue;
                    }
                    else
                    {
                        String ret = "";
                        ret += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                        ret += "<rsp stat=\"ok\">\r\n";
                        ret += "  <sid>" + sid + "</sid>\r\n";

                        // The XML branch has no "AUGUST" case, so for that license the XML
                        // response carries no marker element.
                        if (donator)
                        {
                            ret += "  <donator>true</donator>\r\n";
                        }
                        else if (license == "RALREVIK")
                        {
                            ret += "  <licensed>RALREVIK</licensed>\r\n";
                        }
                        ret += "  <allow_settings>" + allow_settings.ToString().ToLower() + "</allow_settings>\r\n";
                        ret += "  <allow_watch>" + allow_watch.ToString().ToLower() + "</allow_watch>\r\n";
                        ret += "  <allow_schedule>" + allow_schedule.ToString().ToLower() + "</allow_schedule>\r\n";
                        ret += "  <allow_delete>" + allow_delete.ToString().ToLower() + "</allow_delete>\r\n";
                        ret += "</rsp>\r\n";
                        return ret;
                    }
                }
            }

            // Reached when sid or md5 is missing or when ValidateLogin returns false, with error
            // code 1.
            return UnexpectedErrorResponse("Login Failed", parameters, 1);
        }
    }
}
