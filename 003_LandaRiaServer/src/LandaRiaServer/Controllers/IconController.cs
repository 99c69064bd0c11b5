/*
 * Serves a channel's icon for a GET by channel id. It looks the channel up and turns its name into
 * a file name under the user data directory's media/channels folder. It then streams the first
 * file that exists, trying .jpg, then .png, then .gif. An unknown channel, a missing file or an
 * exception all end in a 404, and exceptions are logged first.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using LandaRiaServer.Utility;
using TalneNia;
using TalneNia.Extend;
using TalneNia.Utility;
using NorveRix;
using LandaRiaServer.Database;
using Microsoft.AspNetCore.Hosting;
using NorveRix.Extend;
using Microsoft.Extensions.Primitives;

namespace LandaRiaServer.Controllers
{
    [Route("icon")]
    [ApiController]
    public class IconController : ControllerBase
    {
        [HttpGet("{id}")]
        public ActionResult Get(int id)
        {
            try
            {
                string file = null;
                Channel channel = Channel.LoadByOID(id);
                if (channel != null)
                {
                    // These characters are removed from the channel name before it becomes a file
                    // name, so "News: 24/7" maps to "News 247".
                    string[] invalidChars = new string[] { ":", "/", "?", "*", "'", "%", ">", "<", "|" };
                    string baseName = channel.Name;
                    foreach (string invalid in invalidChars)
                    {
                        baseName = baseName.Replace(invalid, "");
                    }
                    baseName = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + baseName;
                    file = baseName + ".jpg";
                    // When no extension matches, file is left as the .gif path, and the existence
                    // check below sends the request to the 404.
                    if (!System.IO.File.Exists(file))
                    {
                        file = baseName + ".png";
                    }
                    if (!System.IO.File.Exists(file))
                    {
                        file = baseName + ".gif";
                    }
                }
                if (file != null && System.IO.File.Exists(file))
                {
                    return new FileStreamResult(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read), "image/jpeg");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
            return new NotFoundResult();
        }
    }
}
