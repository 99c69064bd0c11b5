/*
 * Maps key presses to command names using an XML mapping file loaded once in the constructor.
 * GetCommand turns a KeyEventArgs into a code such as "{CTRL}S", looks it up under the caller's
 * subsystem and then under the General subsystem, and reads the command attribute. Results,
 * including misses, are cached per subsystem and key combination.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace NorveRix
{
    public class KeyCommandHelper
    {
        /// <summary>
        /// Stays null if the file is missing or fails to parse; GetCommand then returns null for
        /// every key.
        /// </summary>
        XmlDocument doc = null;
        private Dictionary<string, string> commandMappingCache = new Dictionary<string, string>();
        public KeyCommandHelper(string xmlFileName)
        {
            if (File.Exists(xmlFileName))
            {
                try
                {
                    doc = new XmlDocument();
                    doc.Load(xmlFileName);
                }
                catch (Exception)
                {
                    doc = null;
                }
            }
        }

        /// <summary>
        /// Quotes a value as an XPath string literal. abc becomes "abc", and a"b becomes 'a"b'. A
        /// value holding both kinds of quote is split into a concat call, e.g. a"b'c becomes
        /// concat("a", '"', "b'c").
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value == null)
            {
                value = "";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

        public string GetCommand(string subsystem, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            {
                //dont bother to cache these useless control keys...
                return null;            
            }

            // e.KeyData already includes the modifier flags, so Ctrl+S and S get separate cache
            // entries.
            string cacheKey = subsystem + ":" + e.KeyData;
            if (commandMappingCache.ContainsKey(cacheKey))
            {
                return commandMappingCache[cacheKey];
            }

            string key = "";
            if (e.Control)
            {
                key += "{CTRL}";
            }
            if (e.Alt)
            {
                key += "{ALT}";
            }
            if (e.Shift)
            {
                key += "{SHIFT}";
            }
            // Ctrl+S gives KeyData "S, Control", so key is "{CTRL}S, Control" before trimming and
            // "{CTRL}S" after.
            key += e.KeyData.ToString();
            //NB: key value has the "keycode, modifiers" format... we only care to match on the keycode part...
            if (key.Contains(","))
            {
                key = key.Substring(0, key.IndexOf(","));
            }

            string result = null;
            if (doc != null)
            {
                XmlNode node = doc.SelectSingleNode("/Mapping/Subsystem[@name=" + XPathLiteral(subsystem) + "]/Key[@code=" + XPathLiteral(key) + "]");
                if (node == null)
                {
                    // Falls back to the General subsystem when the caller's subsystem has no entry
                    // for this key.
                    node = doc.SelectSingleNode("/Mapping/Subsystem[@name=\"General\"]/Key[@code=" + XPathLiteral(key) + "]");
                }
                if (node != null)
                {
                    if (node.Attributes.GetNamedItem("command") != null)
                    {
                        result = node.Attributes["command"].InnerText;
                    }
                }
            }

            // Null results are cached too, so an unmapped key is looked up in the XML only once
            // per subsystem.
            commandMappingCache[cacheKey] = result;

            return result;
        }
    }
}
