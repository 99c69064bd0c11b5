/*
 * Accepts uploaded recording backups and passes their XML to ExportImport.ImportRecordings once
 * the caller shows an active session. Post takes a sid from the query string or the session store
 * and pairs it with the client address from GetUserIP. It answers through ImportResult without
 * importing when SecurityHelper does not report that sid active for the address. Otherwise each
 * posted file is read by content type. Zip uploads are searched for the two known backup entry
 * names, and plain XML uploads are imported directly. The status string from the last import
 * becomes the JSON reply.
 */
using TalneNia;
using TalneNia.Extend;
using TalneNia.Utility;
using NorveRix;
using NorveRix.Extend;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using LandaRiaServer.Utility;

namespace LandaRiaServer.Controllers
{
    [Route("/import")]
    public class ImportController : Controller
    {
        /// <summary>
        /// Builds a one-field JSON object by string concatenation; a null message yields an empty
        /// result value.
        /// </summary>
        public ActionResult ImportResult(string message)
        {
            string result = "{\"result\": \"" + message + "\"}";
            return Content(result, "application/json");
        }
        
        [HttpPost]
        public ActionResult Post([FromForm(Name = "file")] IFormFile filex)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            if (Request.QueryString.HasValue)
            {
                // Substring(1) drops the leading '?'. GetParameters also falls back to the session
                // sid, so either branch can supply it.
                parameters = GetParameters(Request.QueryString.Value.Substring(1));
            }
            else
            {
                byte[] sid = null;
                if (HttpContext.Session.TryGetValue("session_authkey", out sid))
                {
                    parameters["sid"] = System.Text.Encoding.UTF8.GetString(sid);
                }
            }
            // The client address is passed to the activity check together with the sid.
            parameters["client_ip"] = GetUserIP();
            if (parameters.ContainsKey("sid"))
            {
                string newip = parameters["client_ip"];
                if (!SecurityHelper.GetInstance().CheckSIDActive(newip, parameters["sid"]))
                {
                    Logger.Debug("sid inactive. Needed to import...");
                    return ImportResult("Import failed. Not logged in.");
                }
            }
            else
            {
                Logger.Debug("Need sid to import...");
                return ImportResult("Import failed. Not logged in.");
            }

            // Keeps only the most recent import's result, since each later import overwrites it.
            // It stays null when no file has a matching type or entry.
            string retval = null;
            foreach (IFormFile archive in Request.Form.Files)
            {
                Logger.Debug("Received import of type: " + archive.ContentType);
                Stream binaryStream = archive.OpenReadStream();
                // The whole upload is buffered so the zip branch can open it again from a
                // MemoryStream.
                byte[] buffer = new byte[archive.Length];
                binaryStream.Read(buffer, 0, buffer.Length);
                binaryStream.Close();
                // Only this exact content type is treated as a zip, and continue skips the XML
                // check for it.
                if (archive.ContentType == "application/x-zip-compressed")
                {
                    Stream s = new MemoryStream(buffer);
                    ZipArchive zipArchive = new ZipArchive(s);
                    foreach (ZipArchiveEntry entry in zipArchive.Entries)
                    {
                        Logger.Debug(entry.FullName);
                        // Entries are matched by full path, so a backup file inside a folder of
                        // the archive is ignored.
                        if (entry.FullName == "recording-backup.xml" || entry.FullName == "recurring-backup.xml")
                        {
                            using (StreamReader reader = new StreamReader(entry.Open()))
                            {
                                retval = ExportImport.ImportRecordings(reader.ReadToEnd());
                            }
                        }
                    }
                    continue;
                }

                if (archive.ContentType == "text/xml")
                {
                    using (StreamReader reader = new StreamReader(archive.OpenReadStream()))
                    {
                        retval = ExportImport.ImportRecordings(reader.ReadToEnd());
                    }
                }
            }
            return ImportResult(retval);
        }

        /// <summary>
        /// Splits on '&amp;' and then on '=', keeping only pairs with exactly one '=':
        /// "a=1&amp;b&amp;c=x=y" gives only a=1, and a repeated key keeps its last value. Values
        /// are URL-decoded, keys are not.
        /// </summary>
        private Dictionary<string, string> GetParameters(string queryString)
        {
            Dictionary<string, string> retval = new Dictionary<string, string>();
            try
            {
                string[] parms = queryString.Split('&');
                foreach (string p in parms)
                {
                    string[] tokens = p.Split('=');
                    if (tokens.Length == 2)
                    {
                        retval[tokens[0]] = System.Web.HttpUtility.UrlDecode(tokens[1]);
                    }
                }
            }
            catch (Exception)
            {
            }
            // format is set to json only when the first Accept header value contains
            // application/json; otherwise it stays absent.
            if (!retval.ContainsKey("format"))
            {
                StringValues acceptValues;
                if (Request.Headers.TryGetValue("ACCEPT", out acceptValues))
                {
                    string accept = acceptValues.FirstOrDefault();

                    if (accept.Contains("application/json"))
                    {
                        retval["format"] = "json";
                    }
                }
            }
            if (!retval.ContainsKey("sid"))
            {
                byte[] sid = null;
                if (HttpContext.Session.TryGetValue("session_authkey", out sid))
                {
                    retval["sid"] = System.Text.Encoding.UTF8.GetString(sid);
                }
            }
            return retval;
        }

        /// <summary>
        /// Uses the socket address unless NetworkHelper calls it local. In that case it tries the
        /// first comma-separated entry of X-Real-IP, then of X-Forwarded-For, accepting one that
        /// contains a dot and is not local, so IPv6 forms are passed over. If neither fits, it
        /// returns the socket address.
        /// </summary>
        private string GetUserIP()
        {
            string remoteIp = HttpContext.Connection.RemoteIpAddress.ToString();
            if (!NetworkHelper.IsLocalAddress(remoteIp))
            {
                return remoteIp;
            }

            StringValues stringValues = Request.Headers["X-Real-IP"];
            if (!string.IsNullOrEmpty((string)stringValues))
            {
                var headers = stringValues.ToString().Split(new char[] { ',' });
                if (headers.Length > 0)
                {
                    var ip = headers[0];
                    if (ip.Contains('.') && !NetworkHelper.IsLocalAddress(ip))
                    {
                        return ip;
                    }
                }
            }

            stringValues = Request.Headers["X-Forwarded-For"];
            if (!string.IsNullOrEmpty((string)stringValues))
            {
                var headers = stringValues.ToString().Split(new char[] { ',' });
                if (headers.Length > 0)
                {
                    var ip = headers[0];
                    if (ip.Contains('.') && !NetworkHelper.IsLocalAddress(ip))
                    {
                        return ip;
                    }
                }
            }
            return HttpContext.Connection.RemoteIpAddress.ToString();
        }
    }
}
