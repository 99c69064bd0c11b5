/*
 * Stacks a vertical column of UiButton instances from a list of names and sends clicks and Return
 * presses to a callback with the chosen button's name. The first button's skin rectangle anchors
 * the column, and each later button sits one height plus a gap below the one before it. Up and
 * Down clear the lit button at once, but the next one is lit only on the following NeedsRendering
 * call, through nextButtonIndex. When the whole list loses and regains focus, the Selected
 * override remembers and restores which button was lit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using NorveRix.Controls;
using SkiaSharp;

namespace NorveRix.Controls
{
    public class UiButtonList : UiControl
    {
        List<UiButton> buttonList;
        List<string> buttonNames;

        IUiButtonListCallback callback;

        /// <summary>
        /// Index restored when the list regains focus; it is written only when focus is lost.
        /// </summary>
        int lastSelectedIndex = 0;

        /// <summary>
        /// Pending selection from Up or Down, applied by NeedsRendering; -1 means none.
        /// </summary>
        int nextButtonIndex = -1;

        float verticalOffset = 0.5f;

        public interface IUiButtonListCallback
        {
            void HandleButtonCommand(string buttonName);
        }

        /// <summary>
        /// buttonNames needs at least one entry, because its first name labels the list and the
        /// first button anchors the layout.
        /// </summary>
        public UiButtonList(string normalElementName, string selectedElementName, List<string> buttonNames, SkinHelper skinHelper, IUiButtonListCallback callback)
            : base(buttonNames[0] + "...etc...", new Hashtable(), skinHelper)
        {
            this.callback = callback;

            this.buttonNames = buttonNames;

            buttonList = new List<UiButton>();

            foreach (string name in buttonNames)
            {
                buttonList.Add(new UiButton(normalElementName, selectedElementName, name, new Hashtable(), skinHelper));
            }

            // An "offset" attribute on the normal element's skin node widens the gap. It is parsed
            // with the invariant culture, so "1.5" gives 0.5 + 1.5 = 2.0 on any locale.
            if (skinHelper.GetElementNode(normalElementName) != null && skinHelper.GetElementNode(normalElementName).Attributes.GetNamedItem("offset") != null)
                verticalOffset += float.Parse(skinHelper.GetElementNode(normalElementName).Attributes.GetNamedItem("offset").InnerText, System.Globalization.NumberFormatInfo.InvariantInfo);

            // Worked layout: with button 0 at Y 10, height 8 and gap 0.5, button 2 lands at 10 + 2
            // × 8.5 = 27. Button 0 is reassigned its own rectangle, so the anchor stays the same
            // for later rows.
            for (int i = 0; i < buttonList.Count; i++)
            {
                buttonList[i].Location = new RectangleF(buttonList[0].Location.X, buttonList[0].Location.Y + (i * (buttonList[0].Location.Height + verticalOffset)), buttonList[0].Location.Width, buttonList[0].Location.Height);
            }

            buttonList[0].Selected = true;
        }

        public List<string> GetButtonNames()
        {
            return buttonNames;
        }

        public override bool NeedsRendering()
        {
            // Applying the deferred index here makes the same call both light the new button and
            // report that a redraw is due.
            if (nextButtonIndex != -1)
            {
                buttonList[nextButtonIndex].Selected = true;
                nextButtonIndex = -1;
                return true; //Update our render!
            }

            return false;
        }

        public int GetSelectedButtonIndex()
        {
            int index = -1;

            // Returns -1 while the list itself is unfocused. If it is focused but no button is
            // lit, such as between an arrow key and the next NeedsRendering call, the loop runs
            // off the end and returns the button count.
            if (Selected)
            {
                index = 0;
                foreach (UiButton button in buttonList)
                {
                    if (button.Selected)
                    {
                        return index;
                    }
                    index++;
                }
            }
            return index;
        }

        public override bool OnClick(PointF point)
        {
            bool ret = false;
            // Each button is visited: any that contains the point fires the callback and is lit,
            // and the others are cleared. A click that misses every button therefore clears the
            // lit one before the base handler runs.
            foreach(UiButton button in buttonList)
            {
                if (button.Location.Contains(point))
                {
                    callback.HandleButtonCommand(button.Name);
                    button.Selected = true;
                    ret = true;
                }
                else
                    button.Selected = false;
            }

            if (ret)
                return true;

            return base.OnClick(point);
        }


        public override List<UiElement> GetRenderList()
        {
            List<UiElement> ret = new List<UiElement>();

            if (visible)
            {
                foreach (UiButton uiElement in buttonList)
                {
                    ret.AddRange(uiElement.GetRenderList());
                }
            }

            return ret;
        }


        public bool OnKeyDown(KeyEventArgs e)
        {
            // Return, Up and Down count as handled even when no button is lit; any other key
            // returns false.
            bool ret = true;

            switch (e.KeyCode)
            {
                case Keys.Return:
                    foreach (UiButton button in buttonList)
                    {
                        if (button.Selected)
                        {
                            callback.HandleButtonCommand(button.Name);
                            break;
                        }
                    }
                    break;

                case Keys.Up:
                    for(int i = 0; i < buttonList.Count; i++)
                    {
                        if (buttonList[i].Selected)
                        {
                            // Wraps at the top: with three buttons, Up from index 0 gives -1 and
                            // moves to 2.
                            int nextIndex = i - 1;
                            if (nextIndex < 0)
                                nextIndex = buttonList.Count - 1;
                            buttonList[i].Selected = false;
                           
                            nextButtonIndex = nextIndex;
                            break;
                        }
                    }
                    break;

                case Keys.Down:
                    for (int i = 0; i < buttonList.Count; i++)
                    {
                        if (buttonList[i].Selected)
                        {
                            // Wraps at the bottom: Down from the last index goes back to 0.
                            int nextIndex = i + 1;
                            if (nextIndex >= buttonList.Count)
                                nextIndex = 0;
                            buttonList[i].Selected = false;
                            
                            nextButtonIndex = nextIndex;
                            break;
                        }
                    }
                    break;

                default:
                    ret = false;
                    break;
            }

            return ret;
        }


        public override bool Selected
        {
            get
            {
                return base.Selected;
            }
            set
            {
                base.Selected = value;

                // Gaining focus clears every button and relights the remembered one. Losing focus
                // stores the lit index before clearing, so the choice survives a round trip.
                if (value)
                {
                    for (int i = 0; i < buttonList.Count; i++)
                    {
                        buttonList[i].Selected = false;
                        if (i == lastSelectedIndex)
                            buttonList[i].Selected = true;
                    }
                }
                else
                {
                    for (int i = 0; i < buttonList.Count; i++)
                    {
                        if (buttonList[i].Selected)
                            lastSelectedIndex = i;
                        buttonList[i].Selected = false;
                    }
                }
            }
        }

        public override void Dispose()
        {
            foreach (UiButton button in buttonList)
            {
                button.Dispose();
            }
        }
    }
}
