/*
 * Turns teletext from the player's PES packets into one page on a 720x576 overlay. Packets are
 * queued on arrival and decoded only after the configured delay. Header rows start or reset a page
 * and sub-page per magazine, and later rows of that magazine fill it. On each position update the
 * page and sub-page being viewed are looked up, and they are redrawn only when their text changes.
 * Page numbers are stored in teletext's hex-digit form throughout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using NorveRix;
using SkiaSharp;

namespace LandaRia.Subtitles
{
    /// <summary>
    /// Decodes EBU teletext (EN 300 472) from the player's teletext PES packets and draws one page
    /// onto a 720x576 overlay. Page numbers are held the way teletext sends them (0x100 for page
    /// 100); the constructor takes the page as its decimal-looking digits. In subtitle mode only the
    /// rows that hold text are boxed onto a transparent overlay, after the subtitle delay; otherwise
    /// the whole page is drawn on the given background colour.
    /// </summary>
    public class TeletextSubtitleRenderer : SubtitleRenderer
    {
        private const int Rows = 25;
        private const int Columns = 40;

        private readonly IDVBTeletextData dataSource;
        private readonly SKColor backgroundColor;
        private readonly bool subtitleMode;
        private UiElement uiElement;
        private int pageNumber;
        private int subPageNumber;
        /// <summary>
        /// The delay in milliseconds is the subtitle setting in subtitle mode, defaulting to 5000,
        /// and 0 otherwise.
        /// </summary>
        private int pesDelay;
        private readonly Queue<KeyValuePair<DateTime, byte[]>> pesDelayQueue = new Queue<KeyValuePair<DateTime, byte[]>>();

        // pages received so far: page number -> sub-code -> rows; the page being filled per magazine
        private readonly Dictionary<int, Dictionary<int, string[]>> pages = new Dictionary<int, Dictionary<int, string[]>>();
        /// <summary>
        /// Holds, for each magazine 1 to 8, the rows array of the page whose header was seen last;
        /// rows 1 to 24 of that magazine are written into it.
        /// </summary>
        private readonly Dictionary<int, string[]> magazineRows = new Dictionary<int, string[]>();
        /// <summary>
        /// Maps a page to the sub-code of its newest header, which is shown when subPageNumber is
        /// 0.
        /// </summary>
        private readonly Dictionary<int, int> lastSubCode = new Dictionary<int, int>();
        private string shownHash = "";
        private string hash = "";

        public TeletextSubtitleRenderer(IDVBTeletextData dataSource, SKColor backgroundColor, int pid, int page, bool subtitleMode = true)
        {
            this.dataSource = dataSource;
            this.backgroundColor = backgroundColor;
            this.subtitleMode = subtitleMode;
            // The decimal digits are read as hex, so 100 becomes 0x100 and 888 becomes 0x888.
            this.pageNumber = int.Parse(page.ToString(), NumberStyles.HexNumber);
            this.uiElement = new UiElement("TeletextSubtitles", new RectangleF(0, 0, 100, 100), new SKBitmap(720, 576));
            ReloadSettings();
            // Asks the data source for teletext from the given PID, which GetDVBTeletextPES then
            // returns.
            dataSource.EnableDVBTeletext(pid);
        }

        public void ReloadSettings()
        {
            pesDelay = subtitleMode ? SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/TeletextSubtitlesPESDelay", 5000) : 0;
        }

        public int GetPageNumber()
        {
            return pageNumber;
        }

        public void SetPageNumber(int pageNumber)
        {
            // This takes the stored hex form, such as 0x100, unlike the constructor. The sub-page
            // resets to 0, meaning the newest one.
            this.pageNumber = pageNumber;
            this.subPageNumber = 0;
        }

        public int GetSubPageNumber()
        {
            return subPageNumber;
        }

        public void SetSubPageNumber(int subPageNumber)
        {
            this.subPageNumber = subPageNumber;
        }

        public override void Dispose()
        {
            base.Dispose();
            if (uiElement != null)
            {
                uiElement.Dispose();
            }
            uiElement = null;
        }

        public override void Clear()
        {
            // Dropping the stored page makes it show as empty until a new header for it arrives.
            pages.Remove(pageNumber);
        }

        public override List<UiElement> GetRenderList()
        {
            return new List<UiElement> { uiElement };
        }

        /// <summary>
        /// Takes the PES packets that are due, then redraws when the shown page changed. The
        /// returned hash changes with the page's content.
        /// </summary>
        public override string SetStreamPosition(double position)
        {
            // The stream position is not used; every packet available now is drained and stamped
            // with the current time.
            byte[] data = dataSource.GetDVBTeletextPES();
            while (data != null)
            {
                pesDelayQueue.Enqueue(new KeyValuePair<DateTime, byte[]>(DateTime.Now, data));
                data = dataSource.GetDVBTeletextPES();
            }
            // Packets are decoded in arrival order once they are pesDelay milliseconds old.
            while (pesDelayQueue.Count > 0 && pesDelayQueue.Peek().Key.AddMilliseconds(pesDelay) <= DateTime.Now)
            {
                ProcessPES(pesDelayQueue.Dequeue().Value);
            }

            string[] rows = GetShownRows();
            // For example, "888/0:" followed by the rows. Any change to page, sub-page or text
            // changes this key and triggers a redraw.
            string newHash = pageNumber.ToString("X") + "/" + subPageNumber + ":" + (rows == null ? "" : string.Join("\n", rows));
            if (newHash != shownHash)
            {
                shownHash = newHash;
                Draw(rows);
                hash = DateTime.Now.Ticks.ToString();
            }
            return hash;
        }

        private string[] GetShownRows()
        {
            if (!pages.TryGetValue(pageNumber, out var subPages) || subPages.Count == 0)
            {
                return null;
            }
            if (subPageNumber > 0)
            {
                return subPages.TryGetValue(subPageNumber, out var sub) ? sub : null;
            }
            // pages and lastSubCode are filled together from a header, so an existing entry has a
            // newest sub-code.
            return subPages[lastSubCode[pageNumber]];
        }

        private void Draw(string[] rows)
        {
            SKBitmap image = uiElement.image;
            using (var canvas = new SKCanvas(image))
            using (var font = new SKFont(SKTypeface.FromFamilyName("monospace") ?? SKTypeface.Default, 20))
            using (var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true })
            using (var boxPaint = new SKPaint { Color = SKColors.Black })
            {
                canvas.Clear(subtitleMode ? SKColors.Transparent : backgroundColor);
                if (rows != null)
                {
                    // Each cell is 720/40 = 18 px wide and 576/25 = 23.04 px high.
                    float cellWidth = 720f / Columns;
                    float cellHeight = 576f / Rows;
                    for (int row = 0; row < Rows; row++)
                    {
                        string text = rows[row];
                        // In subtitle mode, the header row 0 and rows holding only spaces are
                        // skipped.
                        if (text == null || (subtitleMode && (row == 0 || text.Trim().Length == 0)))
                        {
                            continue;
                        }
                        float y = row * cellHeight;
                        if (subtitleMode)
                        {
                            // The black box covers the first to last non-space column; for "
                            // Hello  " that is columns 3 to 8, five cells or 90 px.
                            int first = text.Length - text.TrimStart().Length;
                            int last = text.TrimEnd().Length;
                            canvas.DrawRect(first * cellWidth, y, (last - first) * cellWidth, cellHeight, boxPaint);
                        }
                        for (int column = 0; column < text.Length && column < Columns; column++)
                        {
                            // Characters are drawn one per cell to keep the 40-column grid, with
                            // the baseline 5 px above the cell's bottom.
                            canvas.DrawText(text[column].ToString(), column * cellWidth, y + cellHeight - 5, font, textPaint);
                        }
                    }
                }
            }
            image.NotifyPixelsChanged();
            uiElement.forceRefresh = true;
        }

        private void ProcessPES(byte[] data)
        {
            // PES header, then data_identifier 0x10-0x1F and 46-byte data units
            if (data.Length < 9 || data[0] != 0 || data[1] != 0 || data[2] != 1)
            {
                return;
            }
            // The PES header has a fixed 9 bytes, and byte 8 gives how many optional header bytes
            // follow, so k lands on the data_identifier.
            int k = 9 + data[8];
            if (k >= data.Length || data[k] < 0x10 || data[k] > 0x1F)
            {
                return;
            }
            k++;
            // Each data unit is an id byte and a length byte followed by that many bytes, and
            // units of any other id are skipped by their length.
            while (k + 2 <= data.Length)
            {
                int unitId = data[k];
                int unitLength = data[k + 1];
                k += 2;
                // 0x02 and 0x03 are EBU teletext data units, and 0x2C is their fixed 44-byte
                // length.
                if ((unitId == 0x02 || unitId == 0x03) && unitLength == 0x2C && k + unitLength <= data.Length)
                {
                    // field/line byte and framing code come first, then the 42 bytes of the packet
                    ProcessPacket(data, k + 2);
                }
                k += unitLength;
            }
        }

        private void ProcessPacket(byte[] data, int offset)
        {
            // The two Hamming-coded address bytes give 3 magazine bits and 5 row bits; for
            // example, address 0x0D is magazine 5, row 1.
            int address = Unham(data[offset]) | (Unham(data[offset + 1]) << 4);
            int magazine = address & 7;
            if (magazine == 0)
            {
                // Magazine 0 is sent for pages in the 800s.
                magazine = 8;
            }
            int row = address >> 3;
            if (row == 0)
            {
                int units = Unham(data[offset + 2]);
                int tens = Unham(data[offset + 3]);
                int s1 = Unham(data[offset + 4]);
                int s2 = Unham(data[offset + 5]);
                int s3 = Unham(data[offset + 6]);
                int s4 = Unham(data[offset + 7]);
                // For example, magazine 8, tens 8 and units 8 give page 0x888.
                int page = (magazine << 8) | (tens << 4) | units;
                // The sub-code uses 4 bits of s1, 3 of s2, 4 of s3 and 2 of s4. The remaining top
                // bit of s2 is the erase flag read next.
                int subCode = s1 | ((s2 & 7) << 4) | (s3 << 8) | ((s4 & 3) << 12);
                bool erase = (s2 & 8) != 0;

                string[] rows;
                if (!pages.TryGetValue(page, out var subPages))
                {
                    subPages = new Dictionary<int, string[]>();
                    pages[page] = subPages;
                }
                // An erase flag or a sub-code not seen before starts an empty set of rows;
                // otherwise new rows overwrite the stored ones.
                if (erase || !subPages.TryGetValue(subCode, out rows))
                {
                    rows = new string[Rows];
                    subPages[subCode] = rows;
                }
                lastSubCode[page] = subCode;
                // the header's 32 characters sit in columns 8 to 39
                rows[0] = new string(' ', 8) + DecodeText(data, offset + 10, 32);
                // From now on, rows of this magazine go into this page until its next header.
                magazineRows[magazine] = rows;
            }
            else if (row < Rows && magazineRows.TryGetValue(magazine, out var rows))
            {
                // A row packet's 40 characters follow the 2 address bytes.
                rows[row] = DecodeText(data, offset + 2, Columns);
            }
        }

        private static string DecodeText(byte[] data, int offset, int count)
        {
            var text = new StringBuilder(count);
            for (int i = 0; i < count; i++)
            {
                // Only the low 7 bits, after reversal, form the character code; the eighth bit is
                // dropped.
                int ch = Reverse(data[offset + i]) & 0x7F;
                // control codes (colours, boxes, graphics) show as spaces
                text.Append(ch < 0x20 ? ' ' : ch == 0x7F ? '\u25A0' : (char)ch);
            }
            return text.ToString();
        }

        // Teletext bytes arrive least significant bit first.
        private static int Reverse(byte b)
        {
            int r = 0;
            for (int i = 0; i < 8; i++)
            {
                // Bit i of the input becomes bit 7 - i of the result, so 0x01 becomes 0x80.
                r = (r << 1) | ((b >> i) & 1);
            }
            return r;
        }

        // Hamming 8/4: the data bits are the 2nd, 4th, 6th and 8th bits sent.
        private static int Unham(byte b)
        {
            int r = Reverse(b);
            return ((r >> 1) & 1) | (((r >> 3) & 1) << 1) | (((r >> 5) & 1) << 2) | (((r >> 7) & 1) << 3);
        }
    }
}
