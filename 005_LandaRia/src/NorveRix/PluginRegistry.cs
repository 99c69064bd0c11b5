namespace NorveRix
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Diagnostics;

  /// <summary>
  /// Process-wide registry of screen, recorder and metadata plugins.
  /// </summary>
  public class PluginRegistry
  {
    Dictionary<string, IScreenPlugin> screenPlugins = new Dictionary<string, IScreenPlugin>();
    bool recordingService;

    static PluginRegistry singleton = new PluginRegistry();
    Dictionary<string, Type> recorderPlugins = new Dictionary<string, Type>();
    Dictionary<string, string> pluginDirectories = new Dictionary<string, string>();
    Dictionary<string, IEventNotification> eventOnlyPlugins = new Dictionary<string, IEventNotification>();
    Dictionary<string, IMetadataPlugin> metadataPlugins = new Dictionary<string, IMetadataPlugin>();
    List<IMetadataPlugin> orderedMetadataPlugins = new List<IMetadataPlugin>();

    bool loadedRecordingPlugins = false;

    private PluginRegistry()
    {
      // Only a process whose name contains "nrecord" loads recorder plugins, in GetRecorderList.
      if (Process.GetCurrentProcess().ProcessName.ToLower().Contains("nrecord"))
      {
        recordingService = true;
      }
      // Built-in metadata plugins are in the name lookup but not in the ordered list, which only
      // RegisterPlugin fills.
      metadataPlugins["SD"] = new TalneNia.Metadata.SchedulesDirectMetadataPlugin();
      metadataPlugins["pluginTheTVDB"] = new TalneNia.TheTVDBMetadataPlugin();
      metadataPlugins["pluginTheMovieDB"] = new TalneNia.TheMovieDBMetadataPlugin();
      metadataPlugins["pluginTVMaze"] = new TalneNia.TVMazeMetadataPlugin();
      // MetadataManager is built below this registry, so the registry hands it the live table.
      MetadataManager.GetInstance().SetMetadataPlugins(metadataPlugins);
    }

    public static PluginRegistry GetInstance()
    {
      return singleton;
    }

    void LoadPluginsFromRoot(string pluginDirectoryBase)
    {
      // A missing directory is logged and skipped rather than treated as an error.
      if (!Directory.Exists(pluginDirectoryBase))
      {
        Logger.Debug("Skipping non-existant plugin directory: " + pluginDirectoryBase);
        return;
      }
    }

    public Dictionary<string, Type> GetRecorderList()
    {
      // The flag is set before loading, so a throw during loading is not retried on later calls.
      if (recordingService && !loadedRecordingPlugins)
      {
        loadedRecordingPlugins = true;
        try
        {
          // Data directory is scanned before the install directory.
          LoadPluginsFromRoot(SettingsHelper.GetInstance().GetDataDirectory() + "Plugins\\");
          LoadPluginsFromRoot(SettingsHelper.GetInstance().GetInstallDirectory() + "Plugins\\");
        }
        catch (Exception ex)
        {
          Logger.Error("Unexpected error loading plugins: " + ex.ToString());
        }
      }
      return recorderPlugins;
    }

    public Dictionary<string, IScreenPlugin> GetPluginList()
    {
      return screenPlugins;
    }

    public void LoadPlugins()
    {
      try
      {
        LoadPluginsFromRoot(SettingsHelper.GetInstance().GetDataDirectory() + "Plugins\\");
        LoadPluginsFromRoot(SettingsHelper.GetInstance().GetInstallDirectory() + "Plugins\\");
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error loading plugins: " + ex.ToString());
      }
    }

    private byte[] LoadToByteArray(string filename)
    {
      FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      byte[] rtnval = new byte[fs.Length];
      fs.Read(rtnval, 0, rtnval.Length);
      fs.Close();
      return rtnval;
    }

    public void RegisterPlugin(string name, IScreenPlugin plugin)
    {
      lock (screenPlugins)
      {
        // Names are lower-cased, so registration and lookup ignore case and a later plugin with
        // the same name replaces the earlier one.
        screenPlugins[name.ToLower()] = plugin;
      }
    }
    public void RegisterPlugin(IMetadataPlugin plugin)
    {
      lock (metadataPlugins)
      {
        metadataPlugins[plugin.GetName()] = plugin;
        // Registering the same metadata plugin name twice replaces the map entry but adds a second
        // list entry.
        orderedMetadataPlugins.Add(plugin);
      }
    }


    public IScreenPlugin GetScreenPlugin(string name)
    {
      lock (screenPlugins)
      {
        if (screenPlugins.ContainsKey(name.ToLower()))
        {
          return screenPlugins[name.ToLower()];
        }
      }
      return null;
    }

    /// <summary>
    /// The live list is returned without the lock, so callers see later registrations.
    /// </summary>
    public List<IMetadataPlugin> GetOrderedMetadataPlugins()
    {
      return orderedMetadataPlugins;
    }

    public Dictionary<string, IMetadataPlugin> GetMetadataPlugins()
    {
      return metadataPlugins;
    }
  }
}
