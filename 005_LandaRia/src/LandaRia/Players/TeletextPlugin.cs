/*
 * Shows teletext pages from a DVB teletext data source through TeletextSubtitleRenderer and maps
 * keys to page navigation. Digit keys build a three-digit page number, which is passed to the
 * renderer in hex form. Up and Down step the page, Left and Right step the subpage, and Escape
 * asks the registered callback to close the plugin. Every NeedsRendering call moves the renderer
 * to the current time and asks for a redraw.
 */
using System;
using LandaRia.Subtitles;
using SkiaSharp;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using NorveRix;

namespace LandaRia.Players
{
    public class TeletextPlugin : IScreenPlugin
    {
        TeletextSubtitleRenderer teletextRender;
        IPluginCallback callback;
        /// <summary>
        /// Digits typed so far, kept as an ordinary decimal number until it reaches three digits.
        /// </summary>
        int keyedValue = 0;
        string hash = "";
        /// <summary>
        /// Entry of page digits restarts when more than 5 seconds pass between digit keys.
        /// </summary>
        DateTime lastNumberKeyTime = DateTime.MinValue;

        public TeletextPlugin(IDVBTeletextData dataSource, int pid)
        {
            teletextRender = new TeletextSubtitleRenderer(dataSource, SKColors.Black, pid, 100, false);
        }

        public string GetName()
        {
            return "Teletext";
        }

        public string GetDescription()
        {
            return "Teletext";
        }

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Feeds the current time in ticks to the renderer as the stream position. It always
        /// returns true, whatever the hash comparison finds.
        /// </summary>
        public bool NeedsRendering()
        {
            // hash to see if it's changed anything
            string newHash = teletextRender.SetStreamPosition(DateTime.Now.Ticks);
            if (newHash != hash)
            {
                hash = newHash;
            }
            return true;
        }

        public List<UiElement> GetRenderList()
        {
            List<UiElement> realList = new List<UiElement>();
            // A new list is returned, so callers can change it without touching the renderer's own
            // list.
            realList.AddRange(teletextRender.GetRenderList());
            return realList;
        }

        public bool OnClick(PointF location)
        {
            return false;
        }

        public bool OnDblClick(PointF location)
        {
            return false;
        }

        /// <summary>
        /// Returns true for the digit, Escape and arrow keys, and false for any other key so it can
        /// be handled elsewhere.
        /// </summary>
        public bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = true;
            switch (e.KeyCode)
            {
                case Keys.D0:
                case Keys.D1:
                case Keys.D2:
                case Keys.D3:
                case Keys.D4:
                case Keys.D5:
                case Keys.D6:
                case Keys.D7:
                case Keys.D8:
                case Keys.D9:
                    if (lastNumberKeyTime.AddSeconds(5) < DateTime.Now)
                    {
                        keyedValue = 0;
                    }
                    // D0 to D9 have key values 48 to 57, the character codes of '0' to '9', so
                    // subtracting 48 gives the digit.
                    int newValue = e.KeyValue - 48;
                    keyedValue *= 10;
                    keyedValue += newValue;
                    lastNumberKeyTime = DateTime.Now;
                    if (keyedValue > 999)
                    {
                        keyedValue = e.KeyValue - 48;
                    }
                    // New format: We need all three digits before we do anything.
                    // Reject any 3-digit number starting with 0
                    if (keyedValue >= 100)
                    {
                        // The typed decimal digits are read as hex. Typing 1, 5, 0 builds 1, 15,
                        // then 150, which becomes 0x150 = 336 for the renderer.
                        int hex = int.Parse(keyedValue.ToString(), NumberStyles.HexNumber);
                        teletextRender.SetPageNumber(hex);
                        keyedValue = 0;
                    }
                    break;

                case Keys.Escape:
                    if (callback != null)
                    {
                        callback.PluginCallback(this, "Close", null);
                    }
                    break;

                case Keys.Up:
                    int pageNum = teletextRender.GetPageNumber();
                    // Turns the hex-coded page back into its visible number: 0x150 becomes "150",
                    // then 150. Up stops at 899, and the new value is re-encoded as hex.
                    int pNum = int.Parse(Convert.ToString(pageNum, 16));
                    if (pNum < 899)
                    {
                        pNum += 1;
                        // force it to be hex
                        pageNum = int.Parse(pNum.ToString(), NumberStyles.HexNumber);
                    }
                    teletextRender.SetPageNumber(pageNum);
                    break;

                case Keys.Down:
                    int pageNumDown = teletextRender.GetPageNumber();
                    int pageDown = int.Parse(Convert.ToString(pageNumDown, 16));
                    // Down stops at page 100, and the page number is set again even when it does
                    // not change.
                    if (pageDown > 100)
                    {
                        pageDown -= 1;
                        // force it to be hex (above test assumes not hex)
                        pageNumDown = int.Parse(pageDown.ToString(), NumberStyles.HexNumber);
                    }
                    teletextRender.SetPageNumber(pageNumDown);
                    break;

                case Keys.Left:
                    int subPageNum = teletextRender.GetSubPageNumber();
                    // Subpages stay within 0 to 8; Left stops at 0 and Right stops at 8.
                    if (subPageNum > 0)
                    {
                        subPageNum -= 1;
                    }
                    teletextRender.SetSubPageNumber(subPageNum);
                    break;

                case Keys.Right:
                    int subPageNum1 = teletextRender.GetSubPageNumber();
                    if (subPageNum1 < 8)
                    {
                        subPageNum1 += 1;
                    }
                    teletextRender.SetSubPageNumber(subPageNum1);
                    break;

                default:
                    handled = false;
                    break;
            }
            return handled;
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
        }

        public bool OnMouseMove(PointF location)
        {
            return false;
        }

        /// <summary>
        /// The callback is used only when Escape is pressed; without one, Escape is still reported
        /// as handled.
        /// </summary>
        public void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }

        public void Dispose()
        {
        }
    }
}
