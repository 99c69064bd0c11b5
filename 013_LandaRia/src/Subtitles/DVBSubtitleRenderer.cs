/*
 * Decodes DVB subtitle PES packets into a 720x576 BGRA bitmap that is handed to the UI as a single
 * element. SetStreamPosition drains packets from the data source into a queue stamped with arrival
 * time. It then passes queued packets, oldest first, to ProcessPES once they are older than the
 * configured delay. ProcessPES parses page, region, CLUT and object segments into tables held in
 * fields, then calls render, which rebuilds each region's byte buffer from stored object
 * run-length data and paints it through the region's colour table. The string SetStreamPosition
 * returns changes whenever a packet was decoded or a scheduled clear ran.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using NorveRix;
using SkiaSharp;
using LandaRia;

namespace LandaRia.Subtitles
{
    /// <summary>
    /// Keeps decoding state across packets: pages keyed by page_id and decoded objects keyed by
    /// object_id, the latter shared by every page.
    /// </summary>
    public class DVBSubtitleRenderer : SubtitleRenderer
    {
        private DateTime updated = DateTime.MinValue;
        private UiElement uiElement;
        private DateTime lastCheck = DateTime.Now;
        /// <summary>
        /// Returned by SetStreamPosition and replaced by the current tick count whenever something
        /// changed, so a different string tells the caller to repaint. Starts empty.
        /// </summary>
        private string hash = "";
        /// <summary>
        /// PageCompositionSegment per page_id; entries are created by page composition segments and
        /// never removed.
        /// </summary>
        private Hashtable pageCompositionSegments = new Hashtable();
        /// <summary>
        /// SubtitleObject per object_id holding raw field data from object segments; cleared when a
        /// page arrives with page_state 2.
        /// </summary>
        private Hashtable objects = new Hashtable();
        private IDVBSubtitleData dataSource;

        /// <summary>
        /// Used to erase the bitmap and substituted for CLUT entries equal to 0.
        /// </summary>
        private SKColor transparentColor;

        /// <summary>
        /// Creates the bitmap, reads the delay setting, then asks the data source to start
        /// delivering packets for the given PID; packets are only pulled later, in
        /// SetStreamPosition.
        /// </summary>
        public DVBSubtitleRenderer(IDVBSubtitleData dataSource, SKColor transparentColor, int pid)
        {
            this.dataSource = dataSource;
            this.transparentColor = transparentColor;
            // 720x576 matches the bounds render clips to, and Bgra8888 stores each pixel as blue,
            // green, red, alpha bytes, the order render writes them in.
            this.uiElement = new UiElement("DVBSubtitles", new RectangleF(0, 0, 100, 100), new SKBitmap(720, 576, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            ReloadSettings();

            dataSource.EnableDVBSubtitles(pid);
        }

        /// <summary>
        /// Leaves uiElement null, and Clear and render dereference it, so neither may run after
        /// Dispose.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (uiElement != null)
                uiElement.Dispose();

            uiElement = null;
        }

        /// <summary>
        /// Always a one-element list with the same element, which render and Clear repaint in
        /// place.
        /// </summary>
        public override List<UiElement> GetRenderList()
        {
            List<UiElement> returnList = new List<UiElement>();

            returnList.Add(uiElement);
            return returnList;
        }

        /// <summary>
        /// Erases only the bitmap; decoded pages, regions and objects stay, so the next render
        /// draws the current page again.
        /// </summary>
        public override void Clear()
        {
            uiElement.image.Erase(transparentColor);
            uiElement.forceRefresh = true;
            updated = DateTime.Now;
        }

        int nibble_offset = 0;

        /// <summary>
        /// Page most recently named by a page composition segment. render draws only this page, and
        /// object segments are ignored while it is null.
        /// </summary>
        private PageCompositionSegment currentPageCompositionSegment = null;

        /// <summary>
        /// Redraws the whole bitmap from scratch: erase, rebuild each region buffer from its fill
        /// code and objects, then turn buffer bytes into colours. With no current page the bitmap
        /// stays erased.
        /// </summary>
        public unsafe void render()
        {
            uiElement.image.Erase(transparentColor);
            uiElement.forceRefresh = true;

            if (currentPageCompositionSegment != null)
            {
                Logger.Debug("Render()");
                // Fill with background colour
                foreach (RegionSegment regionSegment in currentPageCompositionSegment.page_regions.Values)
                {
                    // With the fill flag set, the region buffer is reset to the default code for
                    // its depth before objects are drawn; without it, bytes left from earlier
                    // renders remain underneath.
                    if (regionSegment.region_fill_flag > 0)
                    {
                        byte[] backgroundbitmap = regionSegment.pixelBuffer;

                        // Depths 1, 2 and 3 pick the 2-bit, 4-bit and 8-bit default code; any
                        // other depth leaves the buffer as it was.
                        if (regionSegment.region_depth == 1)
                        {
                            for (int pos = 0; pos < backgroundbitmap.Length; pos++)
                                backgroundbitmap[pos] = (byte)regionSegment.region_2bit_pixel_code;
                        }
                        else if (regionSegment.region_depth == 2)
                        {
                            for (int pos = 0; pos < backgroundbitmap.Length; pos++)
                                backgroundbitmap[pos] = (byte)regionSegment.region_4bit_pixel_code;
                        }
                        else if (regionSegment.region_depth == 3)
                        {
                            for (int pos = 0; pos < backgroundbitmap.Length; pos++)
                                backgroundbitmap[pos] = (byte)regionSegment.region_8bit_pixel_code;
                        }
                    }

                    foreach (RegionObject regionObject in regionSegment.objects.Values)
                    {
                        // Objects placed in the region but not yet received in an object segment
                        // are skipped.
                        if (objects.ContainsKey(regionObject.object_id))
                        {
                            SubtitleObject tmp = (SubtitleObject)objects[regionObject.object_id];
                            nibble_offset = 0;

                            // The top field is decoded from the object's first row and the bottom
                            // field (field 1) from one row lower.
                            ProcessPixelSubBlock(regionSegment, regionObject, tmp.top_field, 0, 0, tmp.top_field.Length);
                            nibble_offset = 0;
                            ProcessPixelSubBlock(regionSegment, regionObject, tmp.bottom_field, 1, 0, tmp.bottom_field.Length);
                        }
                    }
                }


                {
                    // Raw pointer into the bitmap's pixel memory; NotifyPixelsChanged below tells
                    // SkiaSharp the pixels were written behind its back.
                    IntPtr ptr = uiElement.image.GetPixels();
                    byte* address = (byte*)ptr.ToPointer();

                    try
                    {
                        foreach (RegionSegment regionSegment in currentPageCompositionSegment.page_regions.Values)
                        {
                            // A region whose clut_id has no CLUT on this page is not painted at
                            // all.
                            if (!currentPageCompositionSegment.clutTable.ContainsKey((int)regionSegment.clut_id))
                            {
                                Logger.Error("clut_id is not in table");
                                continue;
                            }
                            CLUT clut = (CLUT)currentPageCompositionSegment.clutTable[(int)regionSegment.clut_id];
                            byte[] backgroundbitmap = regionSegment.pixelBuffer;
                            for (int ypos = 0; ypos < regionSegment.region_height; ypos++)
                            {
                                int row = regionSegment.region_vertical_address + ypos;
                                // The first row past the 576-line bitmap ends the region, since
                                // every later row lies further down.
                                if (row < 0 || row >= 576)
                                {
                                    break;
                                }
                                // A region starting at or beyond column 720 is left unpainted.
                                if (regionSegment.region_horizontal_address < 0 || regionSegment.region_horizontal_address >= 720)
                                {
                                    break;
                                }

                                // Start of this row in the region buffer, which holds region_width
                                // bytes per row.
                                int k = (int)(ypos * regionSegment.region_width);
                                // Byte offset of the region's left edge on this bitmap row at 4
                                // bytes per pixel, e.g. x=100 on row 500 gives (100 + 500*720)*4 =
                                // 1,440,400.
                                int fineposition = (int)((regionSegment.region_horizontal_address + (row * 720)) * 4);
                                int lineWidth = (int)(regionSegment.region_width);
                                // Clips the row to the bitmap, e.g. width 300 at x=600 is cut to
                                // 720 - 600 = 120 pixels; the unread buffer bytes are skipped
                                // because k is recomputed per row.
                                if (lineWidth > 720)
                                {
                                    lineWidth = 720;
                                }
                                if (lineWidth > 720 - regionSegment.region_horizontal_address)
                                {
                                    lineWidth = 720 - regionSegment.region_horizontal_address;
                                }

                                for (int xpos = 0; xpos < lineWidth; xpos++)
                                {
                                    // Buffer bytes run 0-255, so they index the 256-entry CLUT
                                    // directly.
                                    int pixelColour = backgroundbitmap[k];
                                    k++;
                                    uint argb = clut.argb[pixelColour];

                                    // make transparent pixel colour really transparent since alpha blending will mean fully transparent pixel colour still adds a little bit of colour.
                                    if (argb == 0)
                                    {
                                        // 0 is what the CLUT segment stores for entries with Y =
                                        // 0.
                                        argb = (uint)transparentColor;
                                    }

                                    // Low byte first: bits 0-7 of the packed value become the blue
                                    // byte and bits 24-31 the alpha byte.
                                    address[fineposition] = (byte)(argb & 0xff); ; // blue 
                                    fineposition++;
                                    address[fineposition] = (byte)((argb & 0xff00) >> 8); // green
                                    fineposition++;
                                    address[fineposition] = (byte)((argb & 0xff0000) >> 16); // red
                                    fineposition++;
                                    address[fineposition] = (byte)((argb & 0xff000000) >> 24); // alpha
                                    fineposition++;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Unexpected error while bit renderering DVB Subtitle: " + ex.ToString());
                    }

                    // Runs even after a logged error, so partly painted pixels are still shown.
                    uiElement.image.NotifyPixelsChanged();
                }
            }
        }

        /// <summary>
        /// Decodes one field of an object's pixel data into the region buffer at write index m.
        /// Each pass of the outer loop reads a data type byte and decodes until that string ends,
        /// then moves the start one region row down. 4-bit writes stop only at the buffer end,
        /// 8-bit writes at the region's right edge.
        /// </summary>
        private int ProcessPixelSubBlock(RegionSegment region, RegionObject regionObject, byte[] buffer, int field, int k, int length)
        {
            byte[] backgroundbitmap = region.pixelBuffer;

            // Row-major start index, e.g. width 400 with the object at (10, 2) gives 400*2 + 10 =
            // 810.
            int m = (region.region_width * regionObject.object_vertical_position + regionObject.object_horizontal_position);
            // Field 1 starts one row lower, at 1210 in that example.
            if (field == 1)
            {
                m += region.region_width;
            }

            BitBuffer b = new BitBuffer(buffer);
            while (b.HasMoreData())
            {
                bool endofstream = false;
                nibble_offset = 0;
                // Chooses how the following bytes are decoded: 0x10, 0x11 and 0x12 are pixel
                // strings, 0x20-0x22 map tables, 0xF0 line end.
                int data_type_value = (int)b.GetByte();

                // Start of this string, so the next row is found from it however many pixels were
                // written.
                int m2 = m;
                // Columns are counted from the object's left edge so that 8-bit strings stop at
                // the region's right edge; 4-bit strings do not check xpos.
                int xpos = regionObject.object_horizontal_position;
                int xmax = region.region_width;

                // 7.2.5
                while (b.HasMoreData() && !endofstream)
                {
                    if (data_type_value == 0x10)
                    {
                        /*------------------------------------------------
                        // 2-bit (format_code == 00) pixel-code string 
                        ------------------------------------------------*/

                        /* 2-bit/pixel_code_string() */
                        /* ------------------------- */

                        /*
                        int data_type;               8 bslbf
                        while (nextbits () != '0000') {
                        2-bit_pixel_code;    2   bslbf
                        switch_1;       1   bslbf
                        if (switch_1 == '1') {
                        run_length_1-bit;    3   bslbf
                        2-bit_pixel_code;    2   bslbf
                        } else {
                        switch_2;       1   bslbf
                        if (switch_2 == '0') {
                        switch_3;   2   bslbf
                        switch (switch_3) {
                        case '00':
                        end_of_string_signal;   '00'
                        break;
                        case '01':
                        run_length_3-9-bit = '000';
                        break;
                        case '10':
                        run_length_3-9-bit;  3   uimsbf, plus 3
                        2-bit_pixel_code;    2   bslbf
                        break;
                        case '11':
                        run_length_3-9-bit;  7   uimsbf, plus 12
                        2-bit_pixel_code;    2   bslbf
                        break;
                        }
                        } else {
                        pixel-code = '00';, run-length = 1
                        }
                        }
                        }
                        stuff_bits;              '0000'
                        }
                        */
                        // 2-bit strings are not decoded, and only reading one finds its end, so the
                        // rest of this object is skipped.
                        Logger.Error("Unsupported DVB Subtitle data_type=" + data_type_value);
                        return k;
                    }
                    else if (data_type_value == 0x11)
                    {
                        /*------------------------------------------------
                                // 4-bit (format_code == 01) pixel-code string 
                        ------------------------------------------------*/

                        /* 4-bit/pixel_code_string() */
                        /* ------------------------- */
                        /*
                        data_type;      8   bslbf
                        while (nextbits () != '0000 0000') {
                        4-bit_pixel-code;      4   bslbf
                        switch_1;              1   bslbf
                        if (switch_1 == '0') {
                        if (nextbits () != '000') {
                        run_length_3-bit;  3   uimsbf
                        } else {
                        end_of_string_signal;  '000'
                        }
                        } else {
                        switch_2;          1   bslbf
                        if (switch_2 == '0') {
                        run_length_4-7;    2   uimsbf, plus 4
                        4-bit_pixel-code;  4   bslbf
                        } else {
                        switch_3;          2   bslbf
                        switch (switch_3) {
                        case '00':
                        run_length = 1;
                        break;
                        case '01':
                        run_length = 2;
                        break;
                        case '10':
                        run_length-9-bit;    8   uimsbf, plus 9
                        4-bit_pixel-code;    4   bslbf
                        break;
                        case '11':
                        run_length_25-280;   12  uimsbf, plus 25
                        4-bit_pixel-code;    4   bslbf
                        break;
                        }
                        }
                        }
                        }
                        */
                        int run_length = 0;
                        byte pixel_code = 0;
                        // A non-zero first nibble is one pixel of that code; 0 escapes to a switch
                        // nibble whose bits select a run. Runs without an explicit code use code
                        // 0.
                        int run_length_1 = b.GetNibble();
                        if (run_length_1 != 0)
                        {
                            pixel_code = (byte)run_length_1;
                            run_length = 1;
                        }
                        else
                        {
                            run_length_1 = b.GetNibble();
                            // Top bit clear: the low three bits give a run of code 0, e.g. nibble
                            // 0x3 gives 3 + 2 = 5 pixels; all zero ends the string.
                            if ((run_length_1 & 0x8) == 0)
                            {
                                if ((run_length_1 & 0x7) != 0)
                                {
                                    int run_length_3_bit = run_length_1 & 0x7;
                                    run_length = run_length_3_bit + 2;
                                }
                                else
                                {
                                    // The end marker can leave the reader mid-byte; when
                                    // IsByteAligned says so, one more nibble is consumed so the
                                    // next data type byte is read whole.
                                    if (!b.IsByteAligned())
                                    {
                                        b.GetNibble();
                                    }
                                    endofstream = true;
                                }
                            }
                            else if ((run_length_1 & 0x4) == 0)
                            {
                                // Bits 10xx: a run of the low two bits plus 4 (4 to 7), e.g. 0x9
                                // gives 5, with the code in the next nibble.
                                int run_length_2 = run_length_1 & 0x3;
                                run_length = run_length_2 + 4;
                                run_length_1 = b.GetNibble();
                                pixel_code = (byte)run_length_1;
                            }
                            else if ((run_length_1 & 0x3) == 0)
                            {
                                // Bits 1100 and 1101 are one and two pixels of code 0.
                                run_length = 1;
                            }
                            else if ((run_length_1 & 0x3) == 1)
                            {
                                run_length = 2;
                            }
                            else if ((run_length_1 & 0x3) == 2)
                            {
                                // Bits 1110: the next nibble plus 9 (9 to 24) pixels, with the
                                // code in the nibble after it.
                                run_length_1 = b.GetNibble();
                                int aa4 = run_length_1;
                                run_length = aa4 + 9;
                                run_length_1 = b.GetNibble();
                                pixel_code = (byte)run_length_1;
                            }
                            else if ((run_length_1 & 0x3) == 3)
                            {
                                // Bits 1111: two nibbles form an 8-bit count plus 25 (25 to 280),
                                // e.g. nibbles 1 and 0 give 16 + 25 = 41 pixels; the code follows.
                                int aa1 = b.GetNibble();
                                int aa2 = b.GetNibble();
                                int aa3 = aa1 << 4 | aa2;
                                run_length = aa3 + 25;
                                run_length_1 = b.GetNibble();
                                pixel_code = (byte)run_length_1;
                            }
                        }

                        // Pixels past the buffer end are dropped and m stops advancing, so the run
                        // is cut short.
                        for (int count = 0; count < run_length; count++)
                        {
                            if (m < backgroundbitmap.Length)
                            {
                                backgroundbitmap[m++] = pixel_code;
                            }
                        }
                    }
                    else if (data_type_value == 0x12)
                    {
                        /*------------------------------------------------
                                // 8-bit(format_code == 10) pixel-code string 
                        ------------------------------------------------*/
                        /*
                        while (nextbits () != '0000 0000') {
                        8-bit_pixel_code;      8   bslbf
                        switch_1;              1   bslbf
                        if (switch_1 == '0') {
                        run_length_7-bit;  7   uimsbf
                        } else {
                        switch_2;          1   bslbf
                        if (switch_2 == '0') {
                        run_length_1-127;  7   uimsbf
                        } else {
                        switch_3;          1   bslbf
                        if (switch_3 == '1') {
                        run_length_3-127;  7   uimsbf
                        8-bit_pixel_code;  8   bslbf
                        } else {
                        switch_4           2   bslbf
                        switch (switch_4) {
                        case '00':
                        run_length = 1;
                        break;
                        case '01':
                        run_length = 2;
                        break;
                        case '10':
                        6_bit_run_length;    4   uimsbf
                        8_bit_pixel_code;    8   bslbf
                        break;
                        case '11':
                        8_bit_run_length;    8   uimsbf
                        8_bit_pixel_code;    8   bslbf
                        break;
                        }
                        }
                        }
                        }
                        }
                        } */

                        int a9 = b.GetByte();
                        // 8-bit strings: a non-zero byte is one pixel of that code; 0 escapes to a
                        // switch byte.
                        if (a9 != 0)
                        {
                            int pixelCode = a9;

                            // xpos advances even when nothing is written, so everything past the
                            // region's right edge is dropped for the rest of the string.
                            if (xpos++ < xmax)
                            {
                                backgroundbitmap[m++] = (byte)pixelCode;
                            }
                        }
                        else
                        {
                            a9 = b.GetByte();
                            // Switch top bit clear: the low seven bits give a run of code 0, e.g.
                            // 0x05 gives five pixels; 0x00 ends the string.
                            if ((a9 & 0x80) == 0)
                            {
                                if (a9 != 0)
                                {
                                    int run_length_7_bit = (int)(a9 & 0x7f);
                                    for (int ydelta = 0; ydelta < run_length_7_bit; ydelta++)
                                    {
                                        if (xpos++ < xmax)
                                        {
                                            backgroundbitmap[m++] = (byte)0;
                                        }
                                    }
                                }
                                else
                                {
                                    endofstream = true;
                                }
                            }
                            else
                            {
                                // Top bit set: the low seven bits are the run length and the next
                                // byte the code, e.g. 0x85 0x2A gives five pixels of 0x2A.
                                short run_length_1_127 = (short)(a9 & 0x7F);
                                int pixelCode = (int)b.GetByte();
                                for (int ydelta = 0; ydelta < run_length_1_127; ydelta++)
                                {
                                    if (xpos++ < xmax)
                                    {
                                        backgroundbitmap[m++] = (byte)pixelCode;
                                    }
                                }
                            }
                        }
                    }
                    else if (data_type_value == 0x20)
                    {
                        // map table, ignored
                        for (int i = 0; i < 2; i++) b.GetByte();
                        // The byte after the skipped table becomes the next data type and is
                        // decoded in this same inner loop, so the row does not advance.
                        if (b.HasMoreData()) data_type_value = (int)b.GetByte();
                    }
                    else if (data_type_value == 0x21)
                    {
                        // map table, ignored
                        for (int i = 0; i < 4; i++) b.GetByte();
                        if (b.HasMoreData()) data_type_value = (int)b.GetByte();
                    }
                    else if (data_type_value == 0x22)
                    {
                        // map table, ignored
                        for (int i = 0; i < 16; i++) b.GetByte();
                        if (b.HasMoreData()) data_type_value = (int)b.GetByte();
                    }
                    else if (data_type_value == 0xf0)
                    {
                        // Line end: the outer loop moves the start to the next row.
                        endofstream = true;
                    }
                    else
                    {
                        // error
                        Logger.Error("Unexpecter DVB Subtitle data_type=" + data_type_value);
                        // Any other data type abandons the rest of this field.
                        return k;
                    }
                }
                // The next string starts one region row below where this one started, e.g. 810
                // then 1210 for width 400.
                m = m2 + region.region_width;
                // Stops once the next row would start beyond the buffer.
                if (m >= backgroundbitmap.Length)
                {
                    return k;
                }
            }
            return k;
        }

        /// <summary>
        /// A PES packet paired with the local time it was pulled from the data source;
        /// SetStreamPosition delays decoding against that time.
        /// </summary>
        public class TimestampedPES
        {
            public DateTime timestamp;
            public byte[] data;

            public TimestampedPES(byte[] data)
            {
                this.timestamp = DateTime.Now;
                this.data = data;
            }
        }

        /// <summary>
        /// Packets waiting out pesDelay, oldest first.
        /// </summary>
        System.Collections.Generic.Queue<TimestampedPES> pesDelayQueue = new System.Collections.Generic.Queue<TimestampedPES>();
        /// <summary>
        /// Wall-clock time of the last render of a non-empty page, the base for deferred clears.
        /// </summary>
        DateTime lastRenderTime = DateTime.Now;
        /// <summary>
        /// When a deferred clear is due; MinValue means none is scheduled.
        /// </summary>
        DateTime clearAtTime = DateTime.MinValue;

        /// <summary>
        /// Milliseconds a queued packet waits before decoding; replaced by the setting in
        /// ReloadSettings, which the constructor calls.
        /// </summary>
        int pesDelay = 1200;

        /// <summary>
        /// Walks one PES packet: skips the PES header, then reads segments while each one starts
        /// with the 0x0F sync byte, updating pages, regions, CLUTs and objects. Afterwards it
        /// either renders the current page or schedules its clear. Any exception, such as an index
        /// past the end of a short packet, is logged, and the packet's remaining segments are lost.
        /// </summary>
        private void ProcessPES(byte[] data)
        {
            Logger.Debug("Processing PES. Length=" + data.Length);
            // Time base for the clear decision at the end, measured against
            // lastRenderRelativeTime.
            double relativeTime = 0;

            try
            {
                int pes_header_data_length;
                int k;

                // 7.1
                int streamId = 189;
                if (streamId == 0xBD)
                {
                    // Byte 8 of the PES header holds the length of the optional header data, so
                    // the payload starts at 9 plus that length, e.g. 9 + 5 = 14.
                    pes_header_data_length = (int)data[8];
                    k = 8 + 1 + pes_header_data_length; // data_identifier index
                    byte data_identifier = data[k++];
                    // Only payloads whose first byte is 0x20 are parsed; others are ignored.
                    if (data_identifier == 0x20)
                    {
                        byte subtitle_stream_id = data[k++];
                        byte syncByte = data[k++];

                        // Segments follow one another, each starting with 0x0F; any other byte at
                        // that position, or the end of the packet, stops the loop.
                        while (syncByte == 0x0F)
                        {
                            int segment_type = (int)data[k++];
                            // page_id and segment_length are big-endian 16-bit values, e.g. bytes
                            // 0x01 0x2C give 300.
                            int page_id = ((int)data[k]) << 8 | data[k + 1]; k += 2;
                            int segment_length = ((int)data[k]) << 8 | data[k + 1]; k += 2;

                            // Start of the segment body; each branch may leave k anywhere, since k
                            // is reset to this plus segment_length once the segment is done.
                            int nextSegmentOffset = k;
                            if (segment_type == 0x10)
                            {
                                // 7.2.2 PCS - page_id, service_id
                                PageCompositionSegment pageCompositionSegment = null;

                                // Every page composition segment makes its page the current one,
                                // creating the page on first sight.
                                if (pageCompositionSegments.ContainsKey(page_id))
                                {
                                    pageCompositionSegment = (PageCompositionSegment)pageCompositionSegments[page_id];
                                    currentPageCompositionSegment = pageCompositionSegment;
                                }
                                else
                                {
                                    pageCompositionSegment = new PageCompositionSegment();
                                    pageCompositionSegments[page_id] = pageCompositionSegment;
                                    currentPageCompositionSegment = pageCompositionSegment;
                                }

                                pageCompositionSegment.page_time_out = (int)data[k++];
                                pageCompositionSegment.page_version_number = ((data[k] & 0xF0) >> 4);
                                // page_state sits in bits 3-2 of this byte and the version in bits
                                // 7-4.
                                pageCompositionSegment.page_state = ((data[k] & 0x0C) >> 2);
                                k++; // reserved

                                // State 1 drops the page's region list, and state 2 also drops all
                                // decoded objects. Other states keep existing regions and only
                                // update those listed.
                                if (pageCompositionSegment.page_state == 0x1)
                                {
                                    pageCompositionSegment.page_regions.Clear();
                                }
                                else if (pageCompositionSegment.page_state == 0x2)
                                {
                                    pageCompositionSegment.page_regions.Clear();
                                    objects.Clear();
                                }

                                // Process regions
                                while (k < nextSegmentOffset + segment_length)
                                {
                                    // Each region entry is six bytes: id, a reserved byte, then
                                    // 16-bit horizontal and vertical addresses.
                                    int region_id = (int)data[k++];
                                    k++; // reserved
                                    RegionSegment regionSegment = null;

                                    // Add the region to the Page Composition
                                    if (pageCompositionSegment.page_regions.ContainsKey(region_id))
                                    {
                                        regionSegment = (RegionSegment)pageCompositionSegment.page_regions[region_id];
                                    }
                                    else
                                    {
                                        regionSegment = new RegionSegment();
                                        regionSegment.region_id = region_id;
                                        pageCompositionSegment.page_regions[region_id] = regionSegment;
                                    }

                                    regionSegment.region_horizontal_address = ((int)data[k]) << 8 | data[k + 1]; k += 2;
                                    regionSegment.region_vertical_address = ((int)data[k]) << 8 | data[k + 1]; k += 2;
                                }
                            }
                            else if (segment_type == 0x11)
                            {
                                // 7.2.3 RCS - page_id, region_id
                                PageCompositionSegment pageComposite = null;

                                // Region composition applies only to an existing page, and only to
                                // a region that page has already listed; otherwise the segment is
                                // skipped.
                                if (pageCompositionSegments.ContainsKey(page_id))
                                {
                                    pageComposite = (PageCompositionSegment)pageCompositionSegments[page_id];
                                }

                                if (pageComposite != null)
                                {
                                    // Process regions
                                    int region_id = (int)data[k++];

                                    RegionSegment regionSegment = null;
                                    if (pageComposite.page_regions.ContainsKey(region_id))
                                    {
                                        regionSegment = (RegionSegment)pageComposite.page_regions[region_id];
                                    }

                                    if (regionSegment != null)
                                    {
                                        // Version in bits 7-4 and fill flag in bit 3 of this byte.
                                        regionSegment.region_version_number = ((int)data[k] & 0xF0) >> 4;
                                        regionSegment.region_fill_flag = ((int)data[k] & 0x8) >> 3;
                                        k++; // reserved

                                        regionSegment.region_width = ((int)data[k]) << 8 | data[k + 1]; k += 2;
                                        regionSegment.region_height = ((int)data[k]) << 8 | data[k + 1]; k += 2;
                                        regionSegment.region_level_of_compatibility = ((int)data[k] & 0xE0) >> 5;
                                        // Depth in bits 4-2; the values 1, 2 and 3 pick the
                                        // default fill code render uses.
                                        regionSegment.region_depth = ((int)data[k] & 0x1C) >> 2;
                                        k++; // reserved
                                        regionSegment.clut_id = data[k++];

                                        // Default codes for 8-, 4- and 2-bit depth, the last two
                                        // packed into one byte.
                                        regionSegment.region_8bit_pixel_code = data[k++];
                                        regionSegment.region_4bit_pixel_code = ((int)data[k] & 0xF0) >> 4;
                                        regionSegment.region_2bit_pixel_code = ((int)data[k] & 0xC) >> 2;
                                        k++; // reserved

                                        // The buffer, one byte per pixel, is replaced only when
                                        // width*height changes, e.g. 720x100 needs 72,000 bytes.
                                        // Otherwise old pixels stay until a fill or an object
                                        // overwrites them.
                                        if (regionSegment.pixelBuffer == null)
                                        {
                                            regionSegment.pixelBuffer = new byte[regionSegment.region_width * regionSegment.region_height];
                                        }
                                        else if (regionSegment.pixelBuffer.Length != regionSegment.region_width * regionSegment.region_height)
                                        {
                                            regionSegment.pixelBuffer = new byte[regionSegment.region_width * regionSegment.region_height];
                                        }

                                        // process objects
                                        regionSegment.objects.Clear();
                                        // The object list was just emptied, so objects not
                                        // repeated in this segment are no longer drawn in this
                                        // region.
                                        while (k < nextSegmentOffset + segment_length)
                                        {
                                            int object_id = ((int)data[k]) << 8 | data[k + 1]; k += 2;
                                            RegionObject regionObject = null;

                                            // Add the object to the region
                                            if (regionSegment.objects.ContainsKey(object_id))
                                            {
                                                regionObject = (RegionObject)regionSegment.objects[object_id];
                                            }
                                            else
                                            {
                                                regionObject = new RegionObject();
                                                regionObject.object_id = object_id;
                                                regionSegment.objects[object_id] = regionObject;
                                            }

                                            // Object type is the top two bits of the byte after
                                            // the 16-bit id.
                                            regionObject.object_type = (int)(((int)data[k] & 0xc0) >> 6);
                                            regionObject.object_provider_flag = (int)(((int)data[k] & 0x30) >> 4);
                                            // Positions are 12-bit and relative to the region: the
                                            // low four bits of one byte plus the next byte, e.g.
                                            // 0x01 0x40 gives 320.
                                            regionObject.object_horizontal_position = (int)(((int)data[k] & 0xf) << 8 | data[k + 1]); k += 2;
                                            regionObject.object_vertical_position = (int)(((int)data[k] & 0xf) << 8 | data[k + 1]); k += 2;

                                            // Types 1 and 2 carry two more bytes of foreground and
                                            // background codes.
                                            if (regionObject.object_type == 0x01 || regionObject.object_type == 0x02)
                                            {
                                                regionObject.foreground_pixel_code = (int)(data[k++]);
                                                regionObject.background_pixel_code = (int)(data[k++]);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (segment_type == 0x12)
                            {
                                // 7.2.4 CLUT definition - page_id
                                PageCompositionSegment pageComposite = null;

                                // CLUT data is stored only for a page already seen; the table is
                                // created on first use, and later segments overwrite single
                                // entries.
                                if (pageCompositionSegments.ContainsKey(page_id))
                                {
                                    pageComposite = (PageCompositionSegment)pageCompositionSegments[page_id];
                                }

                                if (pageComposite != null)
                                {
                                    // clut definition segment
                                    // annex A for Y, Cr, Cb matrixing

                                    int clut_id = (int)data[k++];
                                    k++; // reserved

                                    if (!pageComposite.clutTable.ContainsKey(clut_id))
                                    {
                                        pageComposite.clutTable[clut_id] = new CLUT();
                                    }

                                    while (k < nextSegmentOffset + segment_length)
                                    {
                                        int clut_entry_id = (int)(data[k++]);
                                        // 2_bit / 4_bit / 8_bit entry flags currently ignored
                                        int full_range_flag = (int)data[k] & 0x01;
                                        // Each entry is an id byte, then a flags byte whose bit 0
                                        // selects four full bytes (Y, Cr, Cb, T) or the two-byte
                                        // packed form.
                                        k++;

                                        if (full_range_flag == 1)
                                        {
                                            int YValue = (int)data[k++];
                                            int crValue = (int)data[k++];
                                            int cbValue = (int)data[k++];
                                            // T measures transparency, so alpha is 255 minus it: T
                                            // = 0 gives a fully opaque 255.
                                            int TValue = (int)(255 - data[k++]);

                                            // The value named B uses Cr and lands in bits 16-23,
                                            // which render writes as the bitmap's red byte. The
                                            // value named R uses Cb, lands in bits 0-7 and becomes
                                            // blue.
                                            byte B = (byte)((float)YValue + (1.402 * (crValue - 128)));
                                            byte G = (byte)((float)YValue - (0.34414 * (cbValue - 128)) - (0.71414 * (crValue - 128)));
                                            byte R = (byte)((float)YValue + (1.772 * (cbValue - 128)));

                                            ((CLUT)pageComposite.clutTable[clut_id]).argb[clut_entry_id] = (uint)TValue << 24 | (uint)B << 16 | (uint)G << 8 | (uint)R;
                                            // Y = 0 stores 0, which render swaps for the
                                            // transparent colour whatever the other components
                                            // were.
                                            if (YValue == 0)
                                            {
                                                ((CLUT)pageComposite.clutTable[clut_id]).argb[clut_entry_id] = 0x0;

                                            }
                                        }
                                        else
                                        {
                                            // Packed form: Y is the top six bits, Cr four bits
                                            // straddling both bytes, Cb the next four bits and T
                                            // the last two.
                                            int YValue = (((int)data[k] & 0xFC) >> 2);
                                            int crValue = (((int)data[k] & 0x03) << 2) | ((int)(data[k + 1] & 0xc0) >> 6);
                                            int cbValue = (((int)data[k + 1] & 0x3C) >> 2);
                                            // The two-bit T is moved to the top of a byte before
                                            // inverting: 0 gives 255, 1 gives 191, 3 gives 63.
                                            int TValue = (int)(255 - ((data[k + 1] & 0x03) << 6));
                                            k += 2;

                                            // Same conversion and packing as the full-range case,
                                            // applied to the packed values exactly as extracted.
                                            byte B = (byte)((float)YValue + (1.402 * (crValue - 128)));
                                            byte G = (byte)((float)YValue - (0.34414 * (cbValue - 128)) - (0.71414 * (crValue - 128)));
                                            byte R = (byte)((float)YValue + (1.772 * (cbValue - 128)));

                                            ((CLUT)pageComposite.clutTable[clut_id]).argb[clut_entry_id] = (uint)TValue << 24 | (uint)B << 16 | (uint)G << 8 | (uint)R;
                                            if (YValue == 0)
                                            {
                                                ((CLUT)pageComposite.clutTable[clut_id]).argb[clut_entry_id] = 0x0;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (segment_type == 0x13)
                            {
                                // 7.2.5 ODS - object_id - page_id
                                if (currentPageCompositionSegment != null)
                                {
                                    // Object segments are read only after some page has been
                                    // composed.
                                    int object_id = ((int)data[k]) << 8 | (int)data[k + 1];
                                    k += 2;

                                    SubtitleObject subtitleObject = null;

                                    // Objects are keyed by id alone, across all pages.
                                    if (objects.ContainsKey(object_id))
                                    {
                                        subtitleObject = (SubtitleObject)objects[object_id];
                                    }
                                    else
                                    {
                                        subtitleObject = new SubtitleObject();
                                        subtitleObject.object_id = object_id;
                                        objects[object_id] = subtitleObject;
                                    }

                                    int version = (int)((data[k] & 0xF0) >> 4);
                                    // Coding method 0 is pixel data and 1 is character codes;
                                    // other values are not decoded.
                                    int object_coding_method = (int)(data[k] & 0xC) >> 2;
                                    // We ignore this information now.
                                    int non_modifying_colour_flag = (int)(data[k] & 0x2) >> 1;
                                    k++;

                                    if (object_coding_method == 0)
                                    {
                                        // 7.2.6 - Pixel data
                                        int top_field_data_block_length = ((int)data[k]) << 8 | data[k + 1]; k += 2;
                                        // The field data blocks follow these two 16-bit lengths.
                                        int bottom_field_data_block_length = ((int)data[k]) << 8 | data[k + 1]; k += 2;
                                        int nextpixeldatalength = k;

                                        // Data is copied only when the version changes; the
                                        // version starts at -1, so the first segment for an object
                                        // always copies.
                                        if (subtitleObject.object_version != version)
                                        {
                                            subtitleObject.object_version = version;
                                            subtitleObject.non_modifying_colour_flag = non_modifying_colour_flag;
                                            subtitleObject.object_coding_method = object_coding_method;

                                            if (subtitleObject.top_field == null || top_field_data_block_length != subtitleObject.top_field.Length)
                                            {
                                                subtitleObject.top_field = new byte[top_field_data_block_length];
                                            }

                                            // A bottom length of 0 means the top field's data
                                            // serves both fields.
                                            int bottomLen = bottom_field_data_block_length;
                                            if (bottomLen == 0)
                                            {
                                                bottomLen = top_field_data_block_length;
                                            }

                                            if (subtitleObject.bottom_field == null || bottomLen != subtitleObject.bottom_field.Length)
                                            {
                                                subtitleObject.bottom_field = new byte[bottomLen];
                                            }

                                            // Copies straight out of the packet; a length running
                                            // past the packet's end throws and is logged by the
                                            // outer catch.
                                            Array.Copy(data, k, subtitleObject.top_field, 0, top_field_data_block_length);
                                            if (bottom_field_data_block_length == 0)
                                            {
                                                Array.Copy(data, k, subtitleObject.bottom_field, 0, top_field_data_block_length);
                                            }
                                            else
                                            {
                                                k += top_field_data_block_length;
                                                Array.Copy(data, k, subtitleObject.bottom_field, 0, bottom_field_data_block_length);
                                                k += bottom_field_data_block_length;
                                            }
                                        }

                                        // k is still at the field data when nothing was copied or
                                        // the bottom field was shared; either way it jumps past
                                        // both blocks.
                                        if (k == nextpixeldatalength)
                                        {
                                            k = nextpixeldatalength + bottom_field_data_block_length + top_field_data_block_length;
                                        }

                                        if (data.Length > k)
                                        {
                                            // skip a byte
                                            k++;
                                        }
                                    }
                                    else if (object_coding_method == 01)
                                    {
                                        // 7.2.7 Characters
                                        int number_of_codes = (int)data[k++];
                                        // Character codes are read as 16-bit values and not used
                                        // for drawing.
                                        for (int i = 0; i < number_of_codes; i++)
                                        {
                                            int character_code = (((int)data[k]) << 8) | data[k + 1];
                                            k += 2;
                                        }
                                    }
                                }
                            }
                            else if (segment_type == 0x80)
                            {
                                // end_of_display_seg - no processing neccessary
                            }

                            // end
                            k = nextSegmentOffset + segment_length;
                            // 0 stops the segment loop when the packet has no byte after this
                            // segment.
                            syncByte = 0x0;
                            if (data.Length > k)
                            {
                                syncByte = data[k++];
                            }
                        }
                        // Force clear to happen at right time
                        clearAtTime = DateTime.MinValue;
                        // A page with regions is drawn at once; an empty page is handled as a
                        // clear.
                        if (currentPageCompositionSegment != null)
                        {
                            if (currentPageCompositionSegment.page_regions.Count > 0)
                            {
                                // New subtitle
                                lastRenderRelativeTime = relativeTime;

                                // Becomes the base time for a later deferred clear.
                                lastRenderTime = DateTime.Now;
                                render();
                            }
                            else if (currentPageCompositionSegment.page_regions.Count == 0)
                            {
                                // Clear screen
                                double elapsed = relativeTime - lastRenderRelativeTime;
                                // If more than 200 units separate this packet from the last drawn
                                // one, the clear is scheduled at lastRenderTime plus that gap,
                                // e.g. 1500 after a render at time T gives T + 1500 ms. Otherwise
                                // render() of the empty page erases the bitmap now.
                                if (elapsed > 200)
                                {
                                    clearAtTime = lastRenderTime.AddMilliseconds(elapsed);
                                }
                                else
                                {
                                    render();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Changes made by earlier segments of the packet are kept.
                Logger.Error("Unexpected error processing DVB Subtitle stream: " + ex.ToString());
            }
        }

        /// <summary>
        /// Colour table for one clut_id: 256 packed entries indexed by pixel code, with alpha in
        /// bits 24-31 and 0 meaning transparent.
        /// </summary>
        public class CLUT
        {
            public uint[] argb = new uint[256];

            public CLUT()
            {

            }
        }

        /// <summary>
        /// One subtitle page: its regions keyed by region_id and its CLUTs keyed by clut_id.
        /// </summary>
        public class PageCompositionSegment
        {
            public int page_id;
            public int page_time_out;
            public int page_version_number = -1;
            public int page_state;

            public Hashtable page_regions = new Hashtable();
            public Hashtable clutTable = new Hashtable();

            public PageCompositionSegment()
            {
            }
        }

        /// <summary>
        /// An object's raw pixel data as received; render decodes it into each region again on
        /// every call.
        /// </summary>
        public class SubtitleObject
        {
            public int object_id;
            /// <summary>
            /// -1 guarantees that the first object segment is copied.
            /// </summary>
            public int object_version = -1;
            public int object_coding_method;
            public int non_modifying_colour_flag;

            public byte[] top_field;
            public byte[] bottom_field;

            public SubtitleObject()
            {
            }
        }

        /// <summary>
        /// Placement of one object inside one region, taken from a region composition segment.
        /// </summary>
        public class RegionObject
        {
            public int object_id;
            public int object_horizontal_position;
            public int object_vertical_position;
            public int object_type;
            public int object_provider_flag;
            public int foreground_pixel_code;
            public int background_pixel_code;

            public RegionObject()
            {
            }
        }

        /// <summary>
        /// One region: its position comes from the page composition, while size, depth, CLUT, fill
        /// codes and pixel buffer come from the region composition.
        /// </summary>
        public class RegionSegment
        {
            public int region_id;
            public int region_version_number = -1;

            public int region_horizontal_address;
            public int region_vertical_address;

            public int region_fill_flag;
            public int region_width;
            public int region_height;
            public int region_level_of_compatibility;
            public int region_depth;
            public int clut_id;
            public int region_8bit_pixel_code;
            public int region_4bit_pixel_code;
            public int region_2bit_pixel_code;

            /// <summary>
            /// width*height bytes, row-major, each one a CLUT index; null until the region's
            /// composition arrives.
            /// </summary>
            public byte[] pixelBuffer;
            public Hashtable objects = new Hashtable();
            public RegionSegment()
            {
            }
        }

        /// <summary>
        /// Takes up a changed subtitle delay (SubtitleDelayPopup).
        /// </summary>
        public void ReloadSettings()
        {
            // 1000 ms is passed as the default. The value also affects packets already queued,
            // because the delay is only compared when packets are dequeued.
            pesDelay = SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/DVBSubtitlesPESDelay", 1000);
        }

        /// <summary>
        /// Called on each playback step; position is not used. The returned string differs from the
        /// previous one whenever the bitmap may have changed.
        /// </summary>
        public override string SetStreamPosition(double position)
        {
            // A due clear comes first: it erases the bitmap and returns without pulling packets,
            // which wait for the next call.
            if (clearAtTime != DateTime.MinValue)
            {
                if (clearAtTime < DateTime.Now)
                {
                    Clear();
                    clearAtTime = DateTime.MinValue;

                    hash = DateTime.Now.Ticks.ToString();
                    return hash;
                }
            }

            // Pulls pending packets until the source returns null, stamping each one with the
            // current time.
            byte[] data = dataSource.GetDVBSubtitlePES();
            while( data != null )
            {
                pesDelayQueue.Enqueue(new TimestampedPES(data));
                data = dataSource.GetDVBSubtitlePES();
            }
            if (pesDelayQueue.Count > 0)
            {
                int i = 0;
                DateTime test = DateTime.Now;
                // Decodes queued packets oldest first while they are older than pesDelay, e.g.
                // with 1000 ms a packet stamped at T is decoded on the first call after T + 1000
                // ms.
                while (pesDelayQueue.Count > 0 && pesDelayQueue.Peek().timestamp.AddMilliseconds( pesDelay ) < test)
                {
                    ++i;
                    data = pesDelayQueue.Dequeue().data;
                    ProcessPES(data);
                    // quick hack to trigger repaint
                    hash = DateTime.Now.Ticks.ToString();
                    // check if clearAtTime was set in ProcessPES, in which case we want to pause processing for a while
                    if (clearAtTime != DateTime.MinValue)
                    {
                        break;
                    }                    
                }
            }
            // Unchanged from the last call when no packet was decoded.
            return hash;
        }
        /// <summary>
        /// relativeTime at the last non-empty render, the baseline for the clear delay in
        /// ProcessPES.
        /// </summary>
        private double lastRenderRelativeTime = 0;
    }
}
