/*
 * Browses configured video folders as a thumbnail list and plays what the user picks. Initialise
 * reads the folder roots and an extension pattern from settings, fills the base class's root
 * tables, then loads the list. Keys go to the base class first and, if unhandled, through the
 * "LiveTV" mapping to HandleCommand. Its Play command either queues every matching file in a
 * folder or, on the back entry, plays one item chosen by playback history. ActivateItem starts a
 * file or a DVD, and UpdateOnRenderElement adds metadata and display flags to each row before the
 * skin draws it.
 */
using System;

using System.IO;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using NorveRix;
using TalneNia;
using LandaRia.Utility;
using NorveRix.Controls;
using System.Windows.Forms;
using TagLib;

namespace LandaRia.Libraries
{
    public class VideoLibrary : BaseLibrary
    {
        public override string GetName()
        {
            return "Videos";
        }

        public override string GetDescription()
        {
            return "Watch your favourite videos";
        }

        public override string[] GetButtonList()
        {
            return new string[] { "Back", "View", "Convert" };
        }

        protected override bool TreatVideoTSAsDVD()
        {
            return true;
        }

        protected override void Initialise()
        {
            initialised = true;
            skinHelper = new SkinHelper("Videos\\Videos.xml");
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.Thumbnail);

            // Load the directory list ...
            XmlNode directoryRootNode = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary");
            // Only children named Directory count. Each one gives a display name from its name
            // attribute and a path from its text.
            foreach (XmlNode directoryRootChild in directoryRootNode)
            {
                if (directoryRootChild.Name == "Directory")
                {
                    string name = directoryRootChild.Attributes["name"].InnerText;
                    string value = directoryRootChild.InnerText;
                    // Paths are stored with a trailing backslash, so "D:\Videos" becomes
                    // "D:\Videos\".
                    if (!value.EndsWith("\\"))
                        value += "\\";

                    // directoryRootNames keeps the names in settings order, and directoryRoots
                    // maps each name to its path. A repeated name is listed twice but maps to the
                    // last path.
                    directoryRootNames.Add(name);
                    directoryRoots[name] = value;
                }
            }
            // With exactly one root the browser opens inside it instead of showing a list of
            // roots.
            if (directoryRoots.Count == 1)
            {
                currentDirectory = directoryRoots[directoryRootNames[0]];
            }


            // The extensions attribute is used as a regular expression and matched against
            // lowercased file names, so its patterns only match lower-case text.
            extensionRegEx = new System.Text.RegularExpressions.Regex(directoryRootNode.Attributes["extensions"].InnerText);
            // Called after the roots and the pattern are set, and before LoadList fills the view.
            base.Initialise();

            LoadList();
        }

        public bool HandleCommand(string command)
        {
            bool handled = true;
            switch (command)
            {
                case "Play":
                    {
                        UiList.ListObject selectedObject = uiList.GetSelectedObject();
                        if (selectedObject != null)
                        {
                            if (selectedObject is UiList.ListContainer)
                            {
                                // Containers carry their folder path in @directory. The back entry
                                // carries ".." instead.
                                string directory = (string)selectedObject.properties["@directory"];
                                // check for ".." and if so play by date sort of thing
                                if (directory == "..")
                                {
                                    // build time sorted list
                                    long index = 0;
                                    // Keys sort in ascending order, and the first key picks the
                                    // item to play. Items never played are keyed by their list
                                    // position, which is far smaller than any playback time
                                    // divided by 1000, so they come first. If every item has been
                                    // played, the one played longest ago wins. Example: an
                                    // unplayed item at position 1 and a played item at position 2
                                    // give keys 1 and a large tick value, so item 1 plays. Equal
                                    // keys overwrite each other, and the later item wins.
                                    SortedDictionary<long, UiList.ListObject> dictionary = new SortedDictionary<long, UiList.ListObject>();
                                    foreach (UiList.ListObject l in uiList.GetListObjects())
                                    {
                                        // Skip the back indicator
                                        if (l is UiList.ListItem)
                                        {
                                            string file = (string)l.properties["@file"];
                                            DateTime mostRecentPlayback = PlaybackPositionHelper.GetLastPlaybackDate(file);
                                            long mostRecentDate = index;
                                            if (mostRecentPlayback != DateTime.MinValue)
                                            {
                                                mostRecentDate = mostRecentPlayback.Ticks / 1000;
                                            }
                                            dictionary[mostRecentDate] = l;
                                        }
                                        // index advances for every object, containers included, so
                                        // it matches the object's position in the list.
                                        index++;
                                    }

                                    // Only the smallest key is used; the loop breaks after one
                                    // activation.
                                    if (dictionary.Count > 0)
                                    {
                                        foreach (long key in dictionary.Keys)
                                        {
                                            ActivateItem(dictionary[key]);
                                            break;
                                        }
                                    }
                                    return true;
                                }

                                // Only files directly in the folder are listed, not those in
                                // subfolders. Each is kept if the extension pattern matches its
                                // lowercased name.
                                string[] fileEntries = System.IO.Directory.GetFiles(directory);
                                List<string> files = new List<string>();
                                foreach (string fileName in fileEntries)
                                {
                                    if ( extensionRegEx.IsMatch(fileName.ToLower()))
                                    {
                                        files.Add(fileName);
                                    }
                                }
                                // The whole filtered list is handed over in one call.
                                PluginHelperFactory.GetPluginHelper().PlayVideoFiles(files);
                                
                            }
                            handled = false;
                        }
                        break;
                    }
                default:
                    {
                        handled = false;
                        break;
                    }
            }
            return handled;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = base.OnKeyDown(e);
            if (!handled)
            {
                // Commands come from the "LiveTV" mapping. A key with no mapping returns null and
                // stays unhandled.
                string command = CommandHelper.GetInstance().GetCommand("LiveTV", e);
                if (command != null)
                {
                    handled = HandleCommand(command);    
                }
            }
            return handled;
        }

        public override void ActivateItem(UiList.ListObject selectedObject)
        {
            // The base class handles the activation first. Playback starts only for rows typed
            // "item".
            base.ActivateItem(selectedObject);
            if ((string)selectedObject.properties["@type"] == "item")
            {
                string file = (string)selectedObject.properties["@file"];
                // Entries whose @file ends in ".dvd" are played as a disc from their @directory.
                // Any other file plays directly.
                if ( file.EndsWith(".dvd"))
                {
                    PluginHelperFactory.GetPluginHelper().PlayDVD((string)selectedObject.properties["@directory"]);
                } else
                {
                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(file);
                }
            }
        }

        public override Hashtable UpdateOnRenderElement(Hashtable parameters)
        {
            // Rows typed "item" are looked up by @file and rows typed "container" by @directory.
            // Other types come back unchanged.
            if ((string)parameters["@type"] == "item")
            {
                string file = (string)parameters["@file"];

                MetaDataHelper metaData = MetaDataHelper.GetMetaData(file);


                parameters["@title"] = metaData.Title;
                parameters["@subtitle"] = metaData.Subtitle;
                parameters["@description"] = metaData.Description;
                parameters["@duration"] = metaData.Duration;
                parameters["@year"] = metaData.Year;
                parameters["@genre"] = metaData.Genre;
                parameters["@rating"] = metaData.Rating;
                parameters["@hasMetaData"] = metaData.HasMetaData;
                parameters["@hasImage"] = metaData.HasImage;
                // The four combined flags are mutually exclusive, so a skin can pick exactly one
                // layout. For example, HasMetaData true with HasImage false sets only
                // @hasMetaDataAndNoImage.
                parameters["@hasMetaDataAndImage"] = metaData.HasMetaData && metaData.HasImage;
                parameters["@hasMetaDataAndNoImage"] = metaData.HasMetaData && !metaData.HasImage;
                parameters["@hasImageAndNoMetaData"] = !metaData.HasMetaData && metaData.HasImage;
                parameters["@hasNeitherMetaDataAndImage"] = !metaData.HasMetaData && !metaData.HasImage;
            }
            else if ((string)parameters["@type"] == "container")
            {
                string directory = (string)parameters["@directory"];

                // Folders get the same keys as files, read through their folder path.
                MetaDataHelper metaData = MetaDataHelper.GetMetaData(directory);

                parameters["@title"] = metaData.Title;
                parameters["@subtitle"] = metaData.Subtitle;
                parameters["@description"] = metaData.Description;
                parameters["@duration"] = metaData.Duration;
                parameters["@year"] = metaData.Year;
                parameters["@genre"] = metaData.Genre;
                parameters["@rating"] = metaData.Rating;
                parameters["@hasMetaData"] = metaData.HasMetaData;
                parameters["@hasImage"] = metaData.HasImage;
                parameters["@hasMetaDataAndImage"] = metaData.HasMetaData && metaData.HasImage;
                parameters["@hasMetaDataAndNoImage"] = metaData.HasMetaData && !metaData.HasImage;
                parameters["@hasImageAndNoMetaData"] = !metaData.HasMetaData && metaData.HasImage;
                parameters["@hasNeitherMetaDataAndImage"] = !metaData.HasMetaData && !metaData.HasImage;
            }
            return parameters;
        }
    }
}
