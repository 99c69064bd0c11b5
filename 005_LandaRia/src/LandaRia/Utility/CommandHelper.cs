/*
 * Turns a key press into a command name read from KeyMappings.xml in the data directory. The
 * single instance is built the first time the class is used. Its constructor loads the file if it
 * exists and leaves doc null if the file is missing or fails to load. GetCommand builds a key
 * string from modifier tags and KeyData. It looks that string up first under the given subsystem
 * and then under "General". Every answer, including null, is cached per subsystem and key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using NorveRix;

namespace LandaRia.Utility
{
    public class CommandHelper
    {
        XmlDocument doc;
        static CommandHelper singleton = new CommandHelper();

        CommandHelper()
        {
            // The directory string is joined straight to the file name, so it must already end
            // with a path separator.
            string path = SettingsHelper.GetInstance().GetDataDirectory() + "KeyMappings.xml";
            
            if (File.Exists(path))
            {
                try
                {
                    doc = new XmlDocument();
                    doc.Load(path);
                }
                // ReSharper disable once UnusedVariable
                catch (Exception ex)
                {
                    Logger.Error("No KeyMappings.xml found");
                    doc = null;
                }
            }
        }

        public static CommandHelper GetInstance()
        {
            return singleton;
        }

        private Dictionary<string, string> commandMappingCache = new Dictionary<string, string>();

        /// <summary>
        /// Returns the command attribute of the matching Key node, or null when there is no file,
        /// no match or no attribute. Modifiers are tagged in a fixed order, CTRL then ALT then
        /// SHIFT, and the file's code attributes have to use that same order.
        /// </summary>
        public string GetCommand(string subsystem, KeyEventArgs e)
        {
            // Ctrl pressed alone returns null before the cache is touched.
            if (e.KeyCode == Keys.ControlKey)
            {
                // don't register control as special
                return null;
            }
            string keyCode = "";
            if (e.Control)
            {
                keyCode += "{CTRL}";
            }
            if (e.Alt)
            {
                keyCode += "{ALT}";
            }
            if (e.Shift)
            {
                keyCode += "{SHIFT}";
            }
            keyCode += e.KeyData;
            // Anything from the first comma on is dropped. For example, the text "{CTRL}S,
            // Control" becomes "{CTRL}S".
            if (keyCode.Contains(","))
            {
                keyCode = keyCode.Substring(0, keyCode.IndexOf(","));
            }
            if (keyCode.IndexOf(",") != -1)
            {
                keyCode = keyCode.Substring(0, keyCode.IndexOf(","));
            }
            Logger.Verbose(keyCode);

            string x = subsystem + ":" + keyCode;

            // The cache key is "subsystem:code", such as "Video:{CTRL}S". A cached null is
            // returned just as readily as a cached command.
            if (commandMappingCache.ContainsKey(x))
            {
                return commandMappingCache[x];
            }

            string command = null;
            if (doc != null)
            {
                XmlNode keyNode = doc.SelectSingleNode("/Mapping/Subsystem[@name=\"" + subsystem + "\"]/Key[@code=\"" + keyCode + "\"]");
                if (keyNode == null)
                {
                    // A code with no entry under the subsystem falls back to the General
                    // subsystem.
                    keyNode = doc.SelectSingleNode("/Mapping/Subsystem[@name=\"General\"]/Key[@code=\"" + keyCode + "\"]");
                }
                if (keyNode != null && keyNode.Attributes.GetNamedItem("command") != null)
                {
                    command = keyNode.Attributes["command"].InnerText;
                }
            }

            // doc is only loaded in the constructor, so a cached answer stays valid for the life
            // of the process.
            commandMappingCache[x] = command;
            return command;
        }
    }
}
