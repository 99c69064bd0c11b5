/*
 * Classifies single UTF-16 characters for text layout: as whitespace, as CJK script, or as a
 * non-breaking space. Each method is a pure test of the character against fixed code points and
 * ranges.
 */
using Topten.RichTextKit;

namespace SkiaTextRenderer
{
    /// <summary>
    /// Utility functions for Unicode characters
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// https://en.wikipedia.org/wiki/Whitespace_character
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        public static bool IsUnicodeSpace(char ch)
        {
            // Tab through carriage return (0x09–0x0D) counts as space, as do the listed
            // separators. For example, 0x2003 lies in 0x2000–0x200A and returns true.
            return (ch >= 0x0009 && ch <= 0x000D) ||
                    ch == 0x0020 ||
                    ch == 0x0085 ||
                    ch == 0x00A0 ||
                    ch == 0x1680 ||
                    (ch >= 0x2000 && ch <= 0x200A) ||
                    ch == 0x2028 ||
                    ch == 0x2029 ||
                    ch == 0x202F ||
                    ch == 0x205F ||
                    ch == 0x3000;
        }

        /// <summary>
        /// Checks whether the character lies in one of the CJK ranges
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        public static bool IsCJKUnicode(char ch)
        {
            // The result is true if the character lies in any of the inclusive ranges. The order
            // of the ranges does not change the result.
            return (ch >= 0x4E00 && ch <= 0x9FBF) ||
                (ch >= 0x2E80 && ch <= 0x2EFF) ||
                (ch >= 0x2F00 && ch <= 0x2FDF) ||
                (ch >= 0x2FF0 && ch <= 0x30FF) ||
                (ch >= 0x3100 && ch <= 0x31BF) ||
                (ch >= 0xAC00 && ch <= 0xD7AF) ||
                (ch >= 0xF900 && ch <= 0xFAFF) ||
                (ch >= 0xFE30 && ch <= 0xFE4F) ||
                (ch >= 0x31C0 && ch <= 0x4DFF) ||
                (ch >= 0x1F004 && ch <= 0x1F682);
        }


        /// <summary>
        /// https://en.wikipedia.org/wiki/Whitespace_character
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        public static bool IsUnicodeNonBreaking(char ch)
        {
            // 0xA0 and 0x202F also pass IsUnicodeSpace, so one character can be both space and
            // non-breaking.
            return ch == UnicodeCharacters.NoBreakSpace ||
                ch == 0x202F ||  
                ch == 0x2007 ||  
                ch == 0x2060;
        }
    }
}
