/*
 * Message popup built on the MessageBox skin element, with no buttons, one button or two. Button
 * positions can be set by centre points stored in that element's attributes. The first button
 * starts selected, and Left and Right move the selection between two buttons. Return or a click
 * runs the chosen button's name through HandleCommand and then closes the popup with Close.
 * AutoClose sets a deadline that is checked only when the host polls NeedsRendering, so closing
 * waits for the next poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Drawing;

using SkiaSharp;

using NorveRix;

using NorveRix.Controls;

namespace NorveRix.Base
{
    public class SimpleMessageBox : SimplePopup
    {
        /// <summary>
        /// Null when the constructor used has fewer buttons; every use checks for null, and Dispose
        /// sets them back to null.
        /// </summary>
        private UiButton uiButton1;
        private UiButton uiButton2;

        /// <summary>
        /// MinValue means no auto close is set.
        /// </summary>
        DateTime autoCloseTime = DateTime.MinValue;


        /// <summary>
        /// Buttonless form: only the background is shown, and Escape or AutoClose can close it.
        /// </summary>
        public SimpleMessageBox( Hashtable args, IPluginCallback callback)
            : base(new SkinHelper("Popups\\MessageBox.xml"), "MessageBox", args, callback)
        { }


        public SimpleMessageBox( Hashtable args, string button1, IPluginCallback callback)
          : base(new SkinHelper("Popups\\MessageBox.xml"), "MessageBox", args, callback)
        {
            uiButton1 = new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", button1, new Hashtable(), skinHelper);


            uiButton1.Selected = true;

            // allows the button to be positioned
            System.Xml.XmlNode node = skinHelper.GetElementNode("MessageBox");
            // If the element or its singleButtonCenter attribute is missing, the button keeps the
            // location the skin gives it.
            if ( node != null )
            {
               
                    if (node.Attributes.GetNamedItem("singleButtonCenter") != null)
                    {
                        // The attribute holds x,y, parsed with the invariant culture.
                        string point = node.Attributes.GetNamedItem("singleButtonCenter").InnerText;

                        // move button to x, y at center
                        string posX = point.Substring(0, point.IndexOf(",")).Trim();
                        // A value without a comma makes IndexOf return -1 and Substring throw;
                        // non-numeric parts make float.Parse throw.
                        string posY = point.Substring(point.IndexOf(",") + 1).Trim();

                        float x = float.Parse(posX, System.Globalization.NumberFormatInfo.InvariantInfo);
                        float y = float.Parse(posY, System.Globalization.NumberFormatInfo.InvariantInfo);

                        // Worked example: a value of 320, 240 for a 100 by 40 button gives the
                        // location (270, 220, 100, 40), centring the button on the point.
                        uiButton1.Location = new RectangleF(x - uiButton1.Location.Width / 2, y - uiButton1.Location.Height / 2, uiButton1.Location.Width, uiButton1.Location.Height);

                    }
                

             
            }
        }

        public SimpleMessageBox( Hashtable args, string button1, string button2, IPluginCallback callback)
            : base(new SkinHelper("Popups\\MessageBox.xml"), "MessageBox", args, callback)
        {
            uiButton1 = new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", button1, new Hashtable(), skinHelper);
            uiButton2 = new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", button2, new Hashtable(), skinHelper);

            // allows the button to be positioned
        System.Xml.XmlNode node =  skinHelper.GetElementNode("MessageBox");
            if( node != null )
            {
          

                // Each button has its own attribute, doubleButton1Center and doubleButton2Center,
                // parsed the same way as the single-button case; either attribute may be missing.
                if (node.Attributes.GetNamedItem("doubleButton1Center") != null)
                {
                    string point = node.Attributes.GetNamedItem("doubleButton1Center").InnerText;

                    // move button to x, y at center
                    string posX = point.Substring(0, point.IndexOf(",")).Trim();
                    string posY = point.Substring(point.IndexOf(",") + 1).Trim();

                    float x = float.Parse(posX, System.Globalization.NumberFormatInfo.InvariantInfo);
                    float y = float.Parse(posY, System.Globalization.NumberFormatInfo.InvariantInfo);

                    uiButton1.Location = new RectangleF(x - uiButton1.Location.Width / 2, y - uiButton1.Location.Height / 2, uiButton1.Location.Width, uiButton1.Location.Height);

                }

                if (node.Attributes.GetNamedItem("doubleButton2Center") != null)
                {
                    string point = node.Attributes.GetNamedItem("doubleButton2Center").InnerText;

                    // move button to x, y at center
                    string posX = point.Substring(0, point.IndexOf(",")).Trim();
                    string posY = point.Substring(point.IndexOf(",") + 1).Trim();

                    float x = float.Parse(posX, System.Globalization.NumberFormatInfo.InvariantInfo);
                    float y = float.Parse(posY, System.Globalization.NumberFormatInfo.InvariantInfo);

                    uiButton2.Location = new RectangleF(x - uiButton1.Location.Width / 2, y - uiButton1.Location.Height / 2, uiButton1.Location.Width, uiButton1.Location.Height);

                }
            }

       
            // Button 1 gets the initial selection after both buttons are placed.
            uiButton1.Selected = true;
        }

        public void AutoClose(int milliseconds)
        {
            // The deadline is measured from this call, and calling again replaces it.
            autoCloseTime = DateTime.Now.AddMilliseconds(milliseconds);                        
        }

        public override bool NeedsRendering()
        {
            if (autoCloseTime != DateTime.MinValue)
            {
                // Once the deadline has passed, the popup closes through HandleCommand, which
                // sends Closing to the callback and clears the active popup.
                if(autoCloseTime < DateTime.Now)
                    HandleCommand("Close");
            }

            return base.NeedsRendering();
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> uiList = base.GetRenderList();

            if (uiButton1 != null)
                uiList.AddRange(uiButton1.GetRenderList());

            if (uiButton2 != null)
                uiList.AddRange(uiButton2.GetRenderList());

            return uiList;

        }

        public override bool OnClick(PointF location)
        {
            if (uiButton1 != null)
                if (uiButton1.OnClick(location))
                {
                    // The button name goes first, and SimplePopup passes it to the callback as an
                    // unhandled command; Close then ends the popup.
                    HandleCommand(uiButton1.Name);
                    HandleCommand("Close");
                    return true;
                }

            if (uiButton2 != null)
                if (uiButton2.OnClick(location))
                {
                    HandleCommand(uiButton2.Name);
                    HandleCommand("Close");
                    return true;
                }

            return base.OnClick(location);
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // Right works only when button 1 is selected and button 2 exists; Left is the mirror
            // case.
            if (e.KeyCode == Keys.Right)
            {
                if (uiButton1 != null && uiButton1.Selected && uiButton2 != null)
                {
                    uiButton1.Selected = false;
                    uiButton2.Selected = true;
                }
            }
            else
                if (e.KeyCode == Keys.Left)
                {
                    if (uiButton1 != null && uiButton2 != null && uiButton2.Selected)
                    {
                        uiButton1.Selected = true;
                        uiButton2.Selected = false;
                    }
                }
                else
                    if (e.KeyCode == Keys.Return)
                    {
                        if (uiButton1 != null && uiButton1.Selected)
                        {
                            HandleCommand(uiButton1.Name);
                            HandleCommand("Close");
                        }
                        else
                            if (uiButton2 != null && uiButton2.Selected)
                            {
                                HandleCommand(uiButton2.Name);
                                HandleCommand("Close");
                            }
                    }

            // Always reached, so Escape still closes the box; for Right, Left and Return the base
            // version returns false.
            return base.OnKeyDown(e);
        }

        public override void Dispose()
        {
            base.Dispose();

            if (uiButton1 != null)
            {
                uiButton1.Dispose();
                // Setting the buttons to null after disposal keeps later render and click calls
                // from using them.
                uiButton1 = null;
            }

            if (uiButton2 != null)
            {
                uiButton2.Dispose();
                uiButton2 = null;
            }

        }
    }

}
