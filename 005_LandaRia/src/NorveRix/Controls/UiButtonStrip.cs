/*
 * Shows a row of named buttons through one skin template held in a UiStatic, driven by numbered
 * arg slots. Each button's label and its Selected/Unselected flags go into "@buttonN" keys, with
 * button i in slot i+1. A click is located by converting the point to a percentage of the strip
 * and asking the skin which named sub-element lies there; Left and Right keys move the index with
 * wrap-around. Each change rebuilds the slots and hands the table back to the UiStatic, whose Args
 * setter decides whether a redraw is needed. VisibleUntil keeps the strip shown past its visible
 * flag, and only a strip for the "ButtonList" element gets a dimmed hidden variant to draw
 * otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using NorveRix.Controls;
using SkiaSharp;

namespace NorveRix.Controls
{
    public class UiButtonStrip : UiControl
    {
        public interface IUiButtonStripCallback
        {
            void ButtonStripCallback(string button);
        }

        enum AnimationDirection
        {
            FADE_IN,
            FADE_OUT
        }

        UiStatic uiStatic;
        UiStatic uiStaticHidden;
        string elementName;
        string[] buttons;
        int selectedButtonIndex = 0;
        IUiButtonStripCallback callback;
        /// <summary>
        /// Deadline up to which the strip counts as visible even when visible is false; MinValue
        /// means no deadline.
        /// </summary>
        DateTime visibleUntil = DateTime.MinValue;
        bool animationEnabled = false;
        bool animating = false;
        int animationDurationMS = 150;
        AnimationDirection animationDirection;
        DateTime animationStartTime = DateTime.Now;
        /// <summary>
        /// Same hashtable that was passed to the base and to the UiStatic; the slot loops write
        /// into it and then reassign it to uiStatic.Args.
        /// </summary>
        System.Collections.Hashtable args;

        /// <summary>
        /// Set by the Visible and VisibleUntil setters and cleared by GetRenderList, so one render
        /// follows any visibility change.
        /// </summary>
        bool forceRender = false;

        public UiButtonStrip(string elementName, string[] buttons, IUiButtonStripCallback callback, Hashtable args, SkinHelper skinHelper)
            : base(elementName, args, skinHelper)
        {
            this.elementName = elementName;
            this.buttons = buttons;
            this.callback = callback;
            this.args = args;

            alpha = skinHelper.GetElementAlpha(name);

            args["@buttonText"] = name;


            // Slots 0 to 9 are blanked and marked unselected first, so any slot not filled below
            // renders empty. Slot 0 is never filled because button numbering starts at 1.
            for (int i = 0; i < 10; i++)
            {
                args["@button" + i.ToString()] = "";
                args["@button" + i.ToString() + "Selected"] = false;
                args["@button" + i.ToString() + "Unselected"] = true;
            }

           
            int index = 0;
            foreach (string x in buttons)
            {
                string button = x;
                // A "Back" entry is labelled "Menu" on screen; OnClick maps the result back to
                // "Back" for the callback.
                if (button == "Back")
                    button = "Menu";
                index++;
                args["@button" + index.ToString()] = button;
                // index has already been incremented, so index - 1 is the zero-based button
                // position that is compared with selectedButtonIndex.
                if (index - 1 == selectedButtonIndex)
                {
                    args["@button" + index.ToString() + "Selected"] = true;
                    args["@button" + index.ToString() + "Unselected"] = false;
                }
                else
                {
                    args["@button" + index.ToString() + "Selected"] = false;
                    args["@button" + index.ToString() + "Unselected"] = true;
                }
            }


            location = skinHelper.GetRelativeElementRectangle(elementName);



            uiStatic = new UiStatic(elementName, args, skinHelper);

            // Only this element name gets a hidden variant, which is drawn at alpha 64 when the
            // strip is not visible.
            if (elementName == "ButtonList")
            {
                uiStaticHidden = new UiStatic("ButtonListHidden", args, skinHelper);
                uiStaticHidden.Alpha = 64;
            }
        }

         public virtual bool Visible
        {
            get
            {
                // An unexpired deadline overrides the flag: a deadline two seconds ahead keeps the
                // getter true for those two seconds even after Visible is set to false.
                if (visibleUntil > DateTime.Now)
                    return true;
                return visible;
            }
            set
            {
                visible = value;
                forceRender = true;
            }
        }

        public DateTime VisibleUntil
        {
            get
            {
                return visibleUntil;
            }
            set
            {
                // The fade-in fields are set only when the old deadline has already passed, so
                // extending a deadline that is still running does not restart them. They also
                // depend on the EnableAnimation setting being on.
                if (visibleUntil < System.DateTime.Now)
                {
                    //We are fading in

                    animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
                    if (animationEnabled == true)
                    {
                        this.animationStartTime = DateTime.Now;
                        this.animationDirection = AnimationDirection.FADE_IN;
                        this.animating = true;
                    }                   
                }

                visibleUntil = value;
                forceRender = true;
                // A future deadline stamps the current time into the hidden variant's args and a
                // past one into the main static's. The entry is written straight into the table
                // rather than through the Args setter.
                if (visibleUntil > System.DateTime.Now)
                {
                    if (uiStaticHidden != null)
                        uiStaticHidden.Args["visible_until"] = System.DateTime.Now.ToString();
                }
                else
                    uiStatic.Args["visible_until"] = System.DateTime.Now.ToString();
            }
        }


        public override bool OnClick(PointF point)
        {
            if (location.Contains(point))
            {
                // Converts the click into percent of the strip, the form GetNamedSubElementAtPoint
                // is given. On a strip at X 100 that is 200 wide, a click at X 150 gives 25.
                float xpercentage = (100.0f / location.Width) * (point.X - location.X);
                float ypercentage = (100.0f / location.Height) * (point.Y - location.Y);

                string element = skinHelper.GetNamedSubElementAtPoint(elementName, new PointF(xpercentage, ypercentage));

                if (element != null)
                {
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        // Sub-element names are 1-based, so "@button3" matches i = 2, the third
                        // entry in buttons.
                        if (element == "@button" + (i + 1).ToString()) //index 0 based
                        {
                            selectedButtonIndex = i;
                            args["@buttonText"] = name;

                            for (int y = 0; y < 10; y++)
                            {
                                args["@button" + y.ToString()] = "";
                                args["@button" + y.ToString() + "Selected"] = false;
                                args["@button" + y.ToString() + "Unselected"] = true;
                            }

                            int index = 0;
                            foreach (string x in buttons)
                            {
                                string button = x;
                                if (button == "Back")
                                    button = "Menu";
                                index++;
                                args["@button" + index.ToString()] = button;
                                if (index - 1 == selectedButtonIndex)
                                {
                                    args["@button" + index.ToString() + "Selected"] = true;
                                    args["@button" + index.ToString() + "Unselected"] = false;
                                }
                                else
                                {
                                    args["@button" + index.ToString() + "Selected"] = false;
                                    args["@button" + index.ToString() + "Unselected"] = true;
                                }
                            }
                            uiStatic.Args = args;

                            string ret = buttons[selectedButtonIndex];
                            // A stored "Menu" entry and a stored "Back" entry both reach the
                            // callback as "Back".
                            if (ret == "Menu")
                                ret = "Back";
                            callback.ButtonStripCallback(ret);
                            break; 
                        }
                    }

                    // Any named sub-element inside the strip counts as handled, even one that
                    // matches no button.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every branch goes on to rebuild the slots, and the method always returns false, so it
        /// never reports a key as handled.
        /// </summary>
        public bool OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Left:

                    this.selectedButtonIndex--;

                    // Wraps left: with three buttons, index 0 becomes -1 and then 2.
                    if (this.selectedButtonIndex < 0)
                        this.selectedButtonIndex = this.buttons.Length - 1;

                    break;

                case Keys.Right:

                    this.selectedButtonIndex++;

                    if (this.selectedButtonIndex >= this.buttons.Length)
                        this.selectedButtonIndex = 0;

                    break;

                case Keys.Return:
                    // Passes the entry as stored, without the Menu-to-Back mapping that OnClick
                    // applies.
                    callback.ButtonStripCallback(this.buttons[selectedButtonIndex]);
                    break;

                case Keys.Escape:
                    // Escape and Down both report "Exit" and reset the selection to the first
                    // button before the slots are rebuilt.
                    callback.ButtonStripCallback("Exit");
                    this.selectedButtonIndex = 0;
                    break;

                
                case Keys.Down:
                    callback.ButtonStripCallback("Exit");
                    this.selectedButtonIndex = 0;
                    break;

                case Keys.Up:
                    
                    break;


            }

            args["@buttonText"] = name;

            for (int i = 0; i < 10; i++)
            {
                args["@button" + i.ToString()] = "";
                args["@button" + i.ToString() + "Selected"] = false;
                args["@button" + i.ToString() + "Unselected"] = true;
            }

            int index = 0;
            foreach (string x in buttons)
            {
                string button = x;
                if (button == "Back")
                    button = "Menu";
                index++;
                args["@button" + index.ToString()] = button;
                if (index - 1 == selectedButtonIndex)
                {
                    args["@button" + index.ToString() + "Selected"] = true;
                    args["@button" + index.ToString() + "Unselected"] = false;
                }
                else
                {
                    args["@button" + index.ToString() + "Selected"] = false;
                    args["@button" + index.ToString() + "Unselected"] = true;
                }
            }
            uiStatic.Args = args;

           return false;
        }


        public override List<UiElement> GetRenderList()
        {
            List<UiElement> ret = new List<UiElement>();

            // Uses the same test as the Visible getter: the flag or an unexpired deadline draws
            // the full strip; otherwise the hidden variant is drawn if one exists, and nothing if
            // not.
            if (visible || visibleUntil > System.DateTime.Now)
                ret.AddRange(uiStatic.GetRenderList());
            else if (uiStaticHidden != null)
                ret.AddRange(uiStaticHidden.GetRenderList());


            // Clearing the flag here means a visibility change forces exactly one extra render
            // before NeedsRendering defers to the statics again.
            forceRender = false;

            return ret;
        }

        public override bool NeedsRendering()
        {
            if (forceRender)
                return true;
            if (visible || visibleUntil > DateTime.Now)
                return uiStatic.NeedsRendering();
            else if (uiStaticHidden != null)
                return uiStaticHidden.NeedsRendering();

            return false;
        }

        public override void Dispose()
        {
            uiStatic.Dispose();
        }

        public void SetSelectedButtonIndex(int selectedButtonIndex)
        {
            // There is no range check: an index outside the buttons leaves every slot unselected.
            this.selectedButtonIndex = selectedButtonIndex;

            for (int i = 0; i < 10; i++)
            {
                args["@button" + i.ToString()] = "";
                args["@button" + i.ToString() + "Selected"] = false;
                args["@button" + i.ToString() + "Unselected"] = true;
            }

            int index = 0;
            foreach (string x in buttons)
            {
                string button = x;
                if (button == "Back")
                    button = "Menu";
                index++;
                args["@button" + index.ToString()] = button;
                if (index - 1 == selectedButtonIndex)
                {
                    args["@button" + index.ToString() + "Selected"] = true;
                    args["@button" + index.ToString() + "Unselected"] = false;
                }
                else
                {
                    args["@button" + index.ToString() + "Selected"] = false;
                    args["@button" + index.ToString() + "Unselected"] = true;
                }
            }
            uiStatic.Args = args;
        }
    }
}
