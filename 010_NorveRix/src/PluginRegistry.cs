/*
 * Finds plugin DLLs in subfolders of the Plugins folders under the data and install directories,
 * loads them from memory, and sorts their public types into screen, recorder, metadata and
 * event-only plugins. In a process whose name contains "nrecord", screen and event-only plugins
 * are skipped, and GetRecorderList does the scan itself on its first call. The folders of
 * assemblies that gave a screen or event-only plugin are remembered. That lets the AssemblyResolve
 * handler, registered in the constructor, look for their dependencies in the same folder before
 * trying the shared common folders. All state lives in one instance built at type initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace NorveRix
{
    public class PluginRegistry
    {
        static PluginRegistry singleton = new PluginRegistry();
        /// <summary>
        /// Keyed by lowercase plugin name; a later registration with the same name replaces the
        /// earlier one.
        /// </summary>
        Dictionary<string, IScreenPlugin> screenPlugins = new Dictionary<string,IScreenPlugin>();
        /// <summary>
        /// Recorder types are stored without being instantiated, keyed by full type name.
        /// </summary>
        Dictionary<string, Type> recorderPlugins = new Dictionary<string, Type>();
        /// <summary>
        /// Maps an assembly's full name to the folder it came from; PluginResolveEventHandler reads
        /// it.
        /// </summary>
        Dictionary<string, string> pluginDirectories = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the lowercase DLL path rather than by a plugin name.
        /// </summary>
        Dictionary<string, IEventNotification> eventOnlyPlugins = new Dictionary<string, IEventNotification>();
        Dictionary<string, IMetadataPlugin> metadataPlugins = new Dictionary<string, IMetadataPlugin>();
        /// <summary>
        /// Filled only by RegisterPlugin(IMetadataPlugin) and kept in registration order; folder
        /// scanning adds to metadataPlugins only.
        /// </summary>
        List<IMetadataPlugin> orderedMetadataPlugins = new List<IMetadataPlugin>();

        bool recordingService = false;
        /// <summary>
        /// Set before the first recording-service scan, so GetRecorderList scans the folders at
        /// most once, even if that scan throws.
        /// </summary>
        bool loadedRecordingPlugins = false;
        private PluginRegistry()
        {
            if (Process.GetCurrentProcess().ProcessName.ToLower().Contains("nrecord"))
            {
                recordingService = true;
            }
            // Plugin assemblies are loaded from byte arrays, so the runtime's probing does not
            // look in their folders; this handler does that lookup instead.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(PluginResolveEventHandler);
        }

        public static PluginRegistry GetInstance()
		{
            return singleton;
		}

        /// <summary>
        /// Scans each direct subfolder of pluginDirectoryBase for DLLs. A missing base folder is
        /// logged and skipped. An error in one DLL is logged, and the scan moves on to the next
        /// file.
        /// </summary>
        private void LoadPluginsFromRoot(string pluginDirectoryBase)
        {

            bool bReadPlugins = true;

            if (!Directory.Exists(pluginDirectoryBase))
            {
                Logger.Debug("Skipping non-existant plugin directory: " + pluginDirectoryBase);
                return;
            }

            if (bReadPlugins)
            {
                try
                {
                    Logger.Debug("About to look for plugin directories in: " + pluginDirectoryBase);
                    string[] directories = Directory.GetDirectories(pluginDirectoryBase);
                    foreach (string directory in directories)
                    {
                        // The common folder holds shared dependencies for the resolver, not
                        // plugins.
                        if (!directory.ToLower().EndsWith("\\common"))
                        {
                            // The test runs on the full path, so a folder name starting with an
                            // underscore anywhere in it, including inside pluginDirectoryBase,
                            // causes the folder to be skipped.
                            if (directory.ToLower().Contains("\\_"))
                            {
                                Logger.Debug("Skipping directory due to name starting with underscore: " + directory);
                            }
                            else
                            {
                                foreach (string file in Directory.GetFiles(directory, "*.dll"))
                                {
                                    bool load = true;
                                    // Host and framework DLLs are never loaded as plugins.
                                    // Matching uses EndsWith, so a file named mysystem.dll is
                                    // skipped too.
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
                                            // The DLL is read into memory and its file closed
                                            // before loading, so the load itself does not keep the
                                            // file open.
                                            byte[] dllData = LoadToByteArray(pluginFile);
                                            // Replaces the last three characters, e.g. Foo.dll
                                            // gives Foo.pdb, so debug symbols are loaded with the
                                            // assembly when present.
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
                                                // GetTypes throws if a type's dependency cannot be
                                                // resolved; the outer catch then logs the error and
                                                // skips the whole DLL.
                                                Type[] types = a.GetTypes();
                                                if (!recordingService)
                                                {
                                                    foreach (Type t in types)
                                                    {
                                                        // Each parameterless public constructor produces an
                                                        // instance, keyed by its lowercase GetName().
                                                        if (t.IsPublic && t.GetInterface("NorveRix.IScreenPlugin") != null)
                                                        {
                                                            try
                                                            {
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

                                                // Recorder and metadata types are collected in every
                                                // process, including the recording service.
                                                types = a.GetTypes();

                                                foreach (Type t in types)
                                                {
                                                    if (t.IsPublic)
                                                    {
                                                        // Because of the else-if, a type implementing both
                                                        // IRecorder and IMetadataPlugin is recorded only as
                                                        // a recorder.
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
                                                            try
                                                            {
                                                                foreach (ConstructorInfo ci in t.GetConstructors())
                                                                {
                                                                    if (ci.GetParameters().Length == 0)
                                                                    {
                                                                        IMetadataPlugin instance = (IMetadataPlugin)Activator.CreateInstance(t);
                                                                        // Stored under a lowercase key, whereas
                                                                        // RegisterPlugin(IMetadataPlugin) uses GetName() as
                                                                        // is.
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


                                                // Event-only plugins are taken only from assemblies
                                                // that produced no screen plugin, so a DLL that
                                                // already gave a screen plugin adds no event-only
                                                // entries.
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

                                                // Only assemblies that gave a screen or event-only
                                                // plugin get their folder recorded; a DLL with only
                                                // recorder or metadata types resolves its
                                                // dependencies from the common folders alone.
                                                if (loadedScreenPlugin)
                                                {
                                                    pluginDirectories[a.FullName] = directory;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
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

        /// <summary>
        /// Resolution order: the folder of the nearest plugin assembly on the call stack, then
        /// &lt;data directory&gt;Plugins\common, then &lt;install directory&gt;Plugins\common.
        /// Returning null lets the runtime report the load failure.
        /// </summary>
        private Assembly PluginResolveEventHandler(object sender, ResolveEventArgs args)
        {
            Logger.Debug("PluginResolveEventHandler: " + args);
            Assembly assemblyResult = null;
            string assemblyPath = "";
            AssemblyName[] assemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();


            Logger.Debug("Known plugin directories:");
            foreach (string key in pluginDirectories.Keys)
            {
                Logger.Debug(" - " + key);
            }
            // Walks frames from the innermost outward, so the plugin closest to the failing load
            // decides which folder is searched.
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
                if (!currentPluginDirectory.EndsWith("\\"))
                {
                    currentPluginDirectory += "\\";
                }
                // Keeps the simple name before the first comma: "Foo, Culture=neutral,
                // PublicKeyToken=null" gives Foo.dll.
                assemblyPath = currentPluginDirectory + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                Logger.Debug("Looking for missing assembly(1): " + assemblyPath);
                if (File.Exists(assemblyPath))
                {
                    byte[] dllData = this.LoadToByteArray(assemblyPath);
                    assemblyResult = AppDomain.CurrentDomain.Load(dllData);
                }
            }

            if (assemblyResult == null)
            {
                assemblyPath = SettingsHelper.GetInstance().GetDataDirectory() + "Plugins\\common\\" + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                Logger.Debug("Looking for assembly in (2) " + assemblyPath);


                if (File.Exists(assemblyPath))
                {
                    byte[] dllData = this.LoadToByteArray(assemblyPath);
                    assemblyResult = AppDomain.CurrentDomain.Load(dllData);
                }
                else
                {
                    assemblyPath = SettingsHelper.GetInstance().GetInstallDirectory() + "Plugins\\common\\" + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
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

        /// <summary>
        /// In the recording service, the first call scans both plugin roots. Elsewhere it returns
        /// whatever LoadPlugins already collected, which is empty if LoadPlugins was never called.
        /// </summary>
        public Dictionary<string, Type> GetRecorderList()
        {
            if (this.recordingService)
            {
                if (!this.loadedRecordingPlugins)
                {
                    this.loadedRecordingPlugins = true;

                    try
                    {
                        LoadPluginsFromRoot(SettingsHelper.GetInstance().GetDataDirectory() + "Plugins\\");
                        LoadPluginsFromRoot(SettingsHelper.GetInstance().GetInstallDirectory() + "Plugins\\");
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unexpected error loading plugins: " + e.ToString());
                    }
                }
            }
            return recorderPlugins;
        }

        public Dictionary<string, IScreenPlugin> GetPluginList()
        {
            return screenPlugins;
        }

        /// <summary>
        /// Scans the data directory first, then the install directory. Entries are assigned by key,
        /// so a plugin from the install tree replaces a same-named one from the data tree.
        /// </summary>
        public void LoadPlugins()
        {
            try
            {
                LoadPluginsFromRoot(SettingsHelper.GetInstance().GetDataDirectory() + "Plugins\\");                
                LoadPluginsFromRoot(SettingsHelper.GetInstance().GetInstallDirectory() + "Plugins\\");
                
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error loading plugins: " + e.ToString());
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite, so a DLL that another process has open for writing can
        /// still be read.
        /// </summary>
        byte[] LoadToByteArray(string filename)
        {
            FileStream inFile = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            
            byte[] systemBinResult = new byte[inFile.Length];
            inFile.Read(systemBinResult, 0, systemBinResult.Length);
            inFile.Close();
            return systemBinResult;
        }

        /// <summary>
        /// The name is lowercased so that GetScreenPlugin lookups ignore case.
        /// </summary>
        public void RegisterPlugin(string name, IScreenPlugin plugin)
        {
            screenPlugins[name.ToLower()] = plugin;
        }
        /// <summary>
        /// The list grows on every call, so registering the same plugin twice lists it twice, while
        /// the dictionary keeps a single entry.
        /// </summary>
        public void RegisterPlugin(IMetadataPlugin plugin)
        {
            metadataPlugins[plugin.GetName()] = plugin;
            orderedMetadataPlugins.Add(plugin);
        }
        /// <summary>
        /// Case-insensitive lookup; returns null for an unknown name.
        /// </summary>
        public IScreenPlugin GetScreenPlugin(string name)
        {
            if (screenPlugins.ContainsKey(name.ToLower()))
            {
                return screenPlugins[name.ToLower()];
            }
            return null;
        }

        /// <summary>
        /// Returns the live list itself, so callers see later registrations.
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
