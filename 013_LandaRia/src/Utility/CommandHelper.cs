/*
 * Maps a key press in a named subsystem to a command string, using KeyMappings.xml, which is
 * loaded once from the data directory by a single shared instance. A lookup tries the subsystem's
 * own Key entry first and then the General subsystem. Every result is cached, including null
 * misses. If the file is absent or fails to load, every lookup yields null.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace LandaRia.Utility
{
  public class CommandHelper
  {
    private static CommandHelper singleton = new CommandHelper();

    XmlDocument doc;
    Dictionary<String, String> commandMappingCache = new Dictionary<string, string>();

    private CommandHelper()
    {
      String fileName = NorveRix.SettingsHelper.GetInstance().GetDataDirectory() + @"KeyMappings.xml";
      if (File.Exists(fileName) == true)
      {
        //load it
        try
        {
          doc = new XmlDocument();
          doc.Load(fileName);
        }
        catch (Exception)
        {
          doc = null;
        }
      }
    }

    public static CommandHelper GetInstance()
    {
      return CommandHelper.singleton; 
    }

    public string GetCommand(String subsystem, KeyEventArgs e)
    {
      // A bare Control key press returns null before the cache is touched.
      if (e.KeyCode == Keys.ControlKey)
        return null;

      // KeyData includes the modifiers, so Ctrl+A and A are cached under separate keys.
      String cacheKey = subsystem + ":" + e.KeyData;

      if (commandMappingCache.ContainsKey(cacheKey) == true)
      {
        return commandMappingCache[cacheKey];
      }

      String key = "";
      if (e.Control)
        key += "{CTRL}";
      if (e.Alt)
        key += "{ALT}";
      if (e.Shift)
        key += "{SHIFT}";

      key += e.KeyData.ToString();
      // Flag enums print as lists. For Ctrl+A, KeyData gives "A, Control", which becomes "{CTRL}A,
      // Control" and is cut to "{CTRL}A".
      if (key.Contains(","))
        key = key.Substring(0, key.IndexOf(","));


      String command = null;
      if (doc != null)
      {
        XmlNode node = doc.SelectSingleNode("/Mapping/Subsystem[@name=\"" + subsystem + "\"]/Key[@code=\"" + key + "\"]");

        if (node == null)
        {
          //try the general subsystem
          node = doc.SelectSingleNode("/Mapping/Subsystem[@name=\"General\"]/Key[@code=\"" + key + "\"]");
        }
        if (node != null)
        {
          if (node.Attributes.GetNamedItem("command") != null)
            command = node.Attributes["command"].InnerText;
        }
      }

      // Storing null results as well stops a failed lookup from querying the XML again.
      commandMappingCache[cacheKey] = command;

      return command;

    }
  }
}
