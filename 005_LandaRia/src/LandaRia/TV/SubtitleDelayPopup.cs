/*
 * Shows subtitle delay choices from 0 to 13900 ms in 100 ms steps, preselects the one matching the
 * stored teletext or DVB setting, and on activation saves the chosen delay and reports it to the
 * popup's callback. Clicks, double clicks and key presses go to the list first and fall back to
 * the base popup; the mouse wheel becomes Up or Down key presses. The list receives this popup as
 * its callback, and ActivateItem and the empty Selected/Exit members belong to that interface.
 * PluginCallback either brings this popup back to the front or tears it down and forwards the
 * command.
 */
using TalneNia;
using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace LandaRia.TV
{
    public class SubtitleDelayPopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        protected UiList uiList;
        protected List<string> availableSubtitles;
        /// <summary>
        /// Chooses the settings key that is read and written: TeletextSubtitlesPESDelay when true,
        /// DVBSubtitlesPESDelay otherwise.
        /// </summary>
        private bool teletextMode;
        /// <summary>
        /// Starts true and is not reset in this class, so NeedsRendering returns true on every
        /// check.
        /// </summary>
        private bool forceRender = true;

        public SubtitleDelayPopup(bool teletextMode) : base(new SkinHelper("Popups\\SelectDelay.xml"), "SelectDelay", new Hashtable(), null)
        {
            this.teletextMode = teletextMode;

        	Hashtable innerArgs = new Hashtable();
        	innerArgs["@title"] = "tite";

            backgroundUiStatic.Args = innerArgs;
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
            uiList.Selected = true;
            List<UiList.ListObject> listObjects = new List<UiList.ListObject>();
            int currentIndex = 0;

            // Builds 140 items with delay i*100, so 0 to 13900 ms; the label appends "00ms" to the
            // index, e.g. i=12 gives "1200ms" and i=0 gives "000ms".
            for (int i = 0; i < 140; i++)
            {
                UiList.ListItem listItem = new UiList.ListItem();
                listItem["@name"] = i.ToString() + "00ms";
                listItem["@title"] = i.ToString() + "00ms";
                listItem["@delay"] = (i * 100);

                listObjects.Add(listItem);

                if (teletextMode)
                {
                    // The stored delay, default 5000, must equal an item's delay exactly; 5000
                    // selects i=50, while a value that is not a multiple of 100 or exceeds 13900
                    // leaves currentIndex at 0.
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/TeletextSubtitlesPESDelay", 5000) == (int)listItem["@delay"])
                    {
                        currentIndex = i;
                    }
                }
                else
                {
                    // Default 1000 selects i=10.
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/DVBSubtitlesPESDelay", 1000) == (int)listItem["@delay"])
                    {
                        currentIndex = i;
                    }
                }
            }

            uiList.SetListObjects(listObjects, currentIndex);
        }

        public override bool NeedsRendering()
        {
            if (backgroundUiStatic.NeedsRendering())
            {
                return true;
            }
            if (uiList.NeedsRendering())
            {
                return true;
            }

            if (forceRender)
            {
                return true;
            }

            return false;
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = base.GetRenderList();
            renderList.AddRange(uiList.GetRenderList());

            return renderList;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // Escape reports a delay of 0 to the callback, then the key still goes to the list and
            // the base popup.
            if (e.KeyCode == Keys.Escape)
            {
                callback.PluginCallback(this, "SubtitleDelayChanged", 0);
            }

            if (uiList.OnKeyDown(e))
            {
                return true;
            }

            return base.OnKeyDown(e);
        }

        public override bool OnClick(PointF location)
        {
            if (uiList.OnClick(location))
            {
                return true;
            }
            return base.OnClick(location);
        }

        public override bool OnDblClick(PointF location)
        {
            if (uiList.OnDblClick(location))
            {
                return true;
            }

            return base.OnDblClick(location);
        }

        /// <summary>
        /// Positive Delta moves up, negative moves down, and zero does nothing; routing through
        /// OnKeyDown reuses the list's key navigation.
        /// </summary>
        public override void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Up));
            }
            else if (e.Delta < 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        /// <summary>
        /// Without a callback nothing is saved or reported; otherwise the setting is stored and
        /// saved before the delay is passed on.
        /// </summary>
        public void ActivateItem(UiList.ListObject selectedObject)
        {
            if (callback != null)
            {
                if (teletextMode)
                {
                    SettingsHelper.GetInstance().SetSetting("/Settings/Subtitles/TeletextSubtitlesPESDelay", (int)selectedObject["@delay"]);
                    SettingsHelper.GetInstance().Save();
                }
                else
                {
                    SettingsHelper.GetInstance().SetSetting("/Settings/Subtitles/DVBSubtitlesPESDelay", (int)selectedObject["@delay"]);
                    SettingsHelper.GetInstance().Save();
                }
                callback.PluginCallback(this, "SubtitleDelayChanged", (int)selectedObject["@delay"]);
            }
        }

        public void SelectedItem(UiList.ListObject selectedObject)
        {
        }

        public void ExitLeft()
        {
        }

        public void ExitRight()
        {
        }

        public void ExitUp()
        {
        }

        public void ExitDown()
        {
        }

        public override void Dispose()
        {
            base.Dispose();
            uiList.Dispose();
        }

        public void PluginCallback(object source, string command, object args)
        {
            // "DropOut" only reactivates this popup and keeps it alive; any other command disposes
            // it, clears the active popup and forwards the original source, command and args.
            if (command == "DropOut")
            {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
                return;
            }

            uiList.Dispose();
            base.Dispose();
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            if (callback != null)
            {
                callback.PluginCallback(source, command, args);
            }
        }
    }
}
