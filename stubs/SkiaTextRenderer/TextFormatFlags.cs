// Part of the SkiaTextRenderer library the client's TextRenderer builds on (not served as a
// package): the text format flags, with the values of the WinForms TextFormatFlags they mirror.
using System;

namespace SkiaTextRenderer
{
    [Flags]
    public enum TextFormatFlags
    {
        Default = 0,
        HorizontalCenter = 1,
        Right = 2,
        VerticalCenter = 4,
        Bottom = 8,
        WordBreak = 16,
        SingleLine = 32,
        NoClipping = 256,
        ExternalLeading = 512,
        NoPadding = 268435456,
        WordEllipsis = 262144
    }
}
