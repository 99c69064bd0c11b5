/*
 * Discovers plug-in assemblies in the Plugins folders of the data and install directories and
 * keeps them in per-kind tables: instances of screen, metadata and event-only plug-ins, and
 * recorder types left for callers to construct. Each DLL is loaded from its bytes and scanned for
 * public types that implement the NorveRix interfaces by name. When a DLL yields a screen or event
 * plug-in, its directory is recorded against the assembly's full name. PluginResolveEventHandler
 * walks the call stack to find the plug-in that asked and looks in its directory, then in the
 * Plugins/common folders. A process whose name contains nrecord never creates screen or event-only
 * plug-ins, and only there does GetRecorderList load the folders.
 */
namespace NorveRix
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Diagnostics;
  using System.Reflection;

  public class PluginRegistry
  {
    /// <summary>
    /// Keyed by the lowercased name the plug-in reports; a later plug-in with the same name
    /// replaces the earlier one.
    /// </summary>
    Dictionary<string, IScreenPlugin> screenPlugins = new Dictionary<string, IScreenPlugin>();
    /// <summary>
    /// Set when the process name contains nrecord; it decides which plug-in kinds are created and
    /// whether GetRecorderList loads folders.
    /// </summary>
    bool recordingService;

    static PluginRegistry singleton = new PluginRegistry();
    /// <summary>
    /// Holds types, not instances, keyed by full type name.
    /// </summary>
    Dictionary<string, Type> recorderPlugins = new Dictionary<string, Type>();
    /// <summary>
    /// Maps assembly full name to plug-in directory, filled only for assemblies that produced a
    /// screen or event-only plug-in; the resolve handler reads it.
    /// </summary>
    Dictionary<string, string> pluginDirectories = new Dictionary<string, string>();
    /// <summary>
    /// Keyed by the lowercased DLL path, so each file keeps at most one entry, the last one
    /// created.
    /// </summary>
    Dictionary<string, IEventNotification> eventOnlyPlugins = new Dictionary<string, IEventNotification>();
    /// <summary>
    /// Built-in entries use fixed mixed-case keys, discovered plug-ins use their lowercased name,
    /// and RegisterPlugin(IMetadataPlugin) uses the name exactly as reported, so a lookup must
    /// match the key form that was used.
    /// </summary>
    Dictionary<string, IMetadataPlugin> metadataPlugins = new Dictionary<string, IMetadataPlugin>();
    /// <summary>
    /// Filled only by RegisterPlugin(IMetadataPlugin), in call order; built-in and discovered
    /// metadata plug-ins are not added.
    /// </summary>
    List<IMetadataPlugin> orderedMetadataPlugins = new List<IMetadataPlugin>();

    /// <summary>
    /// Separate once-only flags, one for GetRecorderList and one for LoadPlugins.
    /// </summary>
    bool loadedRecordingPlugins = false;
    bool loadedPlugins = false;

    private PluginRegistry()
    {
      // ProcessName carries no extension and is lowercased here, so the test is a case-insensitive
      // substring match.
      if (Process.GetCurrentProcess().ProcessName.ToLower().Contains("nrecord"))
      {
        recordingService = true;
      }
      // Built-in metadata plug-ins are registered before any folder is scanned. Discovered ones
      // are stored under lowercased names, so a plug-in reporting the name SD lands under sd
      // beside this entry instead of replacing it.
      metadataPlugins["SD"] = new TalneNia.Metadata.SchedulesDirectMetadataPlugin();
      metadataPlugins["pluginTheTVDB"] = new TalneNia.TheTVDBMetadataPlugin();
      metadataPlugins["pluginTheMovieDB"] = new TalneNia.TheMovieDBMetadataPlugin();
      metadataPlugins["pluginTVMaze"] = new TalneNia.TVMazeMetadataPlugin();
      // MetadataManager is built below this registry, so the registry hands it the live table.
      MetadataManager.GetInstance().SetMetadataPlugins(metadataPlugins);
      // Plug-in dependencies resolve from the plug-in's own folder, then Plugins/common.
      AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(PluginResolveEventHandler);
    }

    public static PluginRegistry GetInstance()
    {
      return singleton;
    }

    void LoadPluginsFromRoot(string pluginDirectoryBase)
    {
      // A missing root is only logged, so an absent data or install Plugins folder is not an
      // error.
      if (!Directory.Exists(pluginDirectoryBase))
      {
        Logger.Debug("Skipping non-existant plugin directory: " + pluginDirectoryBase);
        return;
      }

      bool bReadPlugins = true;

      if (bReadPlugins)
      {
        try
        {
          Logger.Debug("About to look for plugin directories in: " + pluginDirectoryBase);
          string[] directories = Directory.GetDirectories(pluginDirectoryBase);
          foreach (string directory in directories)
          {
            // The common folder serves the resolve handler as a dependency store and is not
            // scanned for plug-ins, and folders starting with an underscore are skipped, so
            // renaming a folder that way keeps its plug-in from loading.
            if (Path.GetFileName(directory).ToLower() != "common")
            {
              if (Path.GetFileName(directory).StartsWith("_"))
              {
                Logger.Debug("Skipping directory due to name starting with underscore: " + directory);
              }
              else
              {
                foreach (string file in Directory.GetFiles(directory, "*.dll"))
                {
                  bool load = true;
                  // A case-insensitive suffix test on the full path keeps copies of these
                  // assemblies in a plug-in folder from being loaded as plug-ins.
                  foreach (string forbidden in new string[] { "norverix.dll", "talnenia.dll", "unmanaged.dll", "system.dll" })
                  {
                    if (file.ToLower().EndsWith(forbidden))
                    {
                      load = false;
                      break;
                    }
                  }
                  try
                  {
                    if (load)
                    {
                      Logger.Debug("About to check for plugin interfaces in: " + file);
                      Assembly a = null;
                      string pluginFile = file;
                      // Loading from a byte array leaves the file unlocked, and the loaded
                      // assembly has no file location, which is why its directory is tracked in
                      // pluginDirectories.
                      byte[] dllData = LoadToByteArray(pluginFile);
                      // Replaces the last three characters, so Foo.dll pairs with Foo.pdb, and the
                      // symbols are loaded with the image when that file exists.
                      string pdbName = pluginFile.Substring(0, pluginFile.Length - 3) + "pdb";
                      if (File.Exists(pdbName))
                      {
                        Logger.Debug("Plugin PDB also exists: " + pdbName);
                        byte[] symbolData = LoadToByteArray(pdbName);
                        a = AppDomain.CurrentDomain.Load(dllData, symbolData);
                      }
                      else
                      {
                        a = AppDomain.CurrentDomain.Load(dllData);
                      }

                      if (a != null)
                      {
                        bool loadedScreenPlugin = false;
                        // GetTypes throws if any type cannot load; the outer catch then skips the
                        // whole DLL and the loop moves on to the next file.
                        Type[] types = a.GetTypes();
                        if (!recordingService)
                        {
                          foreach (Type t in types)
                          {
                            if (t.IsPublic && t.GetInterface("NorveRix.IScreenPlugin") != null)
                            {
                              try
                              {
                                // Only a parameterless constructor is used; a matching type
                                // without one is silently ignored.
                                foreach (ConstructorInfo ci in t.GetConstructors())
                                {
                                  if (ci.GetParameters().Length == 0)
                                  {
                                    IScreenPlugin instance = (IScreenPlugin)Activator.CreateInstance(t);
                                    screenPlugins[instance.GetName().ToLower()] = instance;
                                    loadedScreenPlugin = true;
                                  }
                                }
                              }
                              catch (Exception e)
                              {
                                Logger.Error("Error loading screen plugin: " + pluginFile);
                                Logger.Error(e.ToString());
                              }
                            }
                          }
                        }

                        types = a.GetTypes();

                        foreach (Type t in types)
                        {
                          if (t.IsPublic)
                          {
                            // Because of the else-if, a type implementing IRecorder is never also
                            // created as a metadata plug-in.
                            if (t.GetInterface("NorveRix.IRecorder") != null)
                            {
                              try
                              {
                                recorderPlugins[t.FullName] = t;
                              }
                              catch (Exception e)
                              {
                                Logger.Error("Error loading recorder plugin: " + pluginFile);
                                Logger.Error(e.ToString());
                              }
                            }
                            else if (t.GetInterface("NorveRix.IMetadataPlugin") != null)
                            {
                              // Metadata plug-ins are created in every process, including the
                              // recording service.
                              try
                              {
                                foreach (ConstructorInfo ci in t.GetConstructors())
                                {
                                  if (ci.GetParameters().Length == 0)
                                  {
                                    IMetadataPlugin instance = (IMetadataPlugin)Activator.CreateInstance(t);
                                    metadataPlugins[instance.GetName().ToLower()] = instance;
                                    Logger.Debug("Loaded MetadataPlugin: " + instance.GetName());
                                  }
                                }
                              }
                              catch (Exception e)
                              {
                                Logger.Error("Error loading metadata plugin: " + pluginFile);
                                Logger.Error(e.ToString());
                              }
                            }
                          }
                        }


                        // Event-only plug-ins are tried only when the assembly produced no screen
                        // plug-in, and setting loadedScreenPlugin here means their directory is
                        // recorded as well.
                        if (!recordingService && !loadedScreenPlugin)
                        {
                          foreach (Type t in types)
                          {
                            if (t.IsPublic && t.GetInterface("NorveRix.IEventNotification") != null)
                            {
                              try
                              {
                                foreach (ConstructorInfo ci in t.GetConstructors())
                                {
                                  if (ci.GetParameters().Length == 0)
                                  {
                                    IEventNotification instance = (IEventNotification)Activator.CreateInstance(t);
                                    eventOnlyPlugins[file.ToLower()] = instance;
                                    loadedScreenPlugin = true;
                                  }
                                }
                              }
                              catch (Exception e)
                              {
                                Logger.Error("Error loading screen plugin: " + pluginFile);
                                Logger.Error(e.ToString());
                              }
                            }
                          }
                        }

                        if (loadedScreenPlugin)
                        {
                          // Assemblies with only recorder or metadata types are not mapped, so
                          // their dependencies resolve only from the common folders.
                          pluginDirectories[a.FullName] = directory;
                        }
                      }
                    }
                  }
                  catch (Exception e)
                  {
                    // A failure here affects only this file; the loop continues with the next DLL.
                    Logger.Error("Unexpected error: " + e.ToString());
                  }
                }
              }
            }
          }
        }
        catch (DirectoryNotFoundException)
        {
          //Fail silently...
        }
        catch (Exception e)
        {
          Logger.Error("Unexpected error loading plugins: " + e.ToString());
        }
      }
    }

    private Assembly PluginResolveEventHandler(object sender, ResolveEventArgs args)
    {
      // Runs for every failed assembly resolution in the AppDomain, not only for requests from
      // plug-ins.
      Logger.Debug("PluginResolveEventHandler: " + args);
      Assembly assemblyResult = null;
      string assemblyPath = "";
      AssemblyName[] assemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();


      Logger.Debug("Known plugin directories:");
      foreach (string key in pluginDirectories.Keys)
      {
        Logger.Debug(" - " + key);
      }
      // Walks the stack from the innermost frame and takes the first frame whose assembly is a
      // mapped plug-in; that plug-in's directory becomes the first place to look.
      StackTrace trace = new System.Diagnostics.StackTrace(true);
      StackFrame[] frames = trace.GetFrames();
      string currentPluginDirectory = null;
      foreach (StackFrame frame in frames)
      {
        string fileName = frame.GetFileName();
        Assembly assembly = frame.GetMethod().Module.Assembly;
        if (pluginDirectories.ContainsKey(assembly.FullName))
        {
          currentPluginDirectory = pluginDirectories[assembly.FullName];
          break;
        }
      }

      if (currentPluginDirectory != null)
      {
        if (!currentPluginDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
          currentPluginDirectory += Path.DirectorySeparatorChar;
        }
        assemblyPath = currentPluginDirectory + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
        Logger.Debug("Looking for missing assembly(1): " + assemblyPath);
        if (File.Exists(assemblyPath))
        {
          byte[] dllData = this.LoadToByteArray(assemblyPath);
          assemblyResult = AppDomain.CurrentDomain.Load(dllData);
        }
      }

      // The search order is the calling plug-in's directory, then Plugins/common under the data
      // directory, then under the install directory. A null result tells the runtime the name is
      // still unresolved.
      if (assemblyResult == null)
      {
        assemblyPath = SettingsHelper.GetInstance().GetDataDirectory() + Path.Combine("Plugins", "common") + Path.DirectorySeparatorChar + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
        Logger.Debug("Looking for assembly in (2) " + assemblyPath);


        if (File.Exists(assemblyPath))
        {
          byte[] dllData = this.LoadToByteArray(assemblyPath);
          assemblyResult = AppDomain.CurrentDomain.Load(dllData);
        }
        else
        {
          assemblyPath = SettingsHelper.GetInstance().GetInstallDirectory() + Path.Combine("Plugins", "common") + Path.DirectorySeparatorChar + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
          Logger.Debug("Looking for assembly in (3) " + assemblyPath);
          if (File.Exists(assemblyPath))
          {
            byte[] dllData = this.LoadToByteArray(assemblyPath);
            assemblyResult = AppDomain.CurrentDomain.Load(dllData);
          }
        }
      }

      return assemblyResult;
    }

    public Dictionary<string, Type> GetRecorderList()
    {
      // Only the recording service loads folders here, and only once; in other processes the
      // returned table holds whatever LoadPlugins collected.
      if (recordingService && !loadedRecordingPlugins)
      {
        loadedRecordingPlugins = true;
        try
        {
          LoadPluginsFromRoot(SettingsHelper.GetInstance().GetDataDirectory() + "Plugins" + Path.DirectorySeparatorChar);
          LoadPluginsFromRoot(SettingsHelper.GetInstance().GetInstallDirectory() + "Plugins" + Path.DirectorySeparatorChar);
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

    /// <summary>
    /// Loads the plug-in folders once per process; every client shares the plug-ins.
    /// </summary>
    public void LoadPlugins()
    {
      if (loadedPlugins)
      {
        return;
      }
      // The flag is set before loading, so a failed load is not retried on later calls.
      loadedPlugins = true;
      try
      {
        LoadPluginsFromRoot(SettingsHelper.GetInstance().GetDataDirectory() + "Plugins" + Path.DirectorySeparatorChar);
        LoadPluginsFromRoot(SettingsHelper.GetInstance().GetInstallDirectory() + "Plugins" + Path.DirectorySeparatorChar);
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error loading plugins: " + ex.ToString());
      }
    }

    private byte[] LoadToByteArray(string filename)
    {
      // FileShare.ReadWrite lets the file be read while another process has it open for writing.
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
        // Names are lowercased when stored and when looked up, which makes screen plug-in names
        // case-insensitive.
        screenPlugins[name.ToLower()] = plugin;
      }
    }
    public void RegisterPlugin(IMetadataPlugin plugin)
    {
      lock (metadataPlugins)
      {
        // Registering the same plug-in twice replaces the dictionary entry but adds a second list
        // entry.
        metadataPlugins[plugin.GetName()] = plugin;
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
      // Null means no screen plug-in has that name.
      return null;
    }

    /// <summary>
    /// This and GetMetadataPlugins return the registry's own collections rather than copies, so
    /// callers see later registrations and can change the tables.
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
