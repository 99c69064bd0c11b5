/*
 * Decodes a byte array into a string one byte at a time. Bytes 0x20 to 0x7F are copied as they
 * are. A lead byte in 0xC0–0xCF is joined with the byte after it into a 16-bit key for a two-byte
 * table, and every other byte goes through a one-byte table. GetString drives the loop and uses
 * the static helpers HasNext, IsAscii and IsCombining to choose the path. The two private lookups
 * hold no state, so one instance can decode any number of arrays. A two-byte key not in the table
 * keeps only its second byte, and a lead byte at the very end falls to the one-byte table.
 */
using System.Text;

namespace TalneNia.TS
{
    public class ISO6937
    {
        /// <summary>
        /// True when at least one byte follows index pos in an array of length len; with len 5, pos
        /// 3 gives 3 &lt; 4, true, while pos 4 gives false, and len 0 gives false for every
        /// non-negative pos.
        /// </summary>
        public static bool HasNext(int pos, int len)
        {
            return pos < (len - 1);
        }

        /// <summary>
        /// Covers 32 through 127 inclusive, so the control bytes below 32 are left to GetChar,
        /// which maps a few of them and passes the rest through unchanged.
        /// </summary>
        public static bool IsAscii(byte c)
        {
            return ((c <= 127) && (c >= 32));
        }

        /// <summary>
        /// Bytes 0xC0 to 0xCF inclusive start a two-byte sequence when another byte follows.
        /// </summary>
        public static bool IsCombining(byte c)
        {
            return ((c >= 0xC0) && (c <= 0xCF));
        }

        /// <summary>
        /// Looks up a key formed as (lead &lt;&lt; 8) | next, so lead 0xC1 with next 0x41 is
        /// 0xC141; char.MinValue is the not-found marker that GetString checks for.
        /// </summary>
        private char GetCombiningChar(int c)
        {
            switch (c)
            {
                // Cases are grouped by lead byte in ascending order; no key here starts with 0xC0,
                // 0xC9 or 0xCC, so pairs with those lead bytes always take the not-found path in
                // GetString.
                case 0xc141: return (char)0xc0;
                case 0xc145: return (char)0xc8;
                case 0xc149: return (char)0xcc;
                case 0xc14f: return (char)0xd2;
                case 0xc155: return (char)0xd9;
                case 0xc161: return (char)0xe0;
                case 0xc165: return (char)0xe8;
                case 0xc169: return (char)0xec;
                case 0xc16f: return (char)0xf2;
                case 0xc175: return (char)0xf9;
                // Keys whose second byte is 0x20 are the only entries whose second byte is not an
                // ASCII letter, and there is at most one such entry per lead byte.
                case 0xc220: return (char)0xb4;
                case 0xc241: return (char)0xc1;
                case 0xc243: return (char)0x106;
                case 0xc245: return (char)0xc9;
                case 0xc249: return (char)0xcd;
                case 0xc24c: return (char)0x139;
                case 0xc24e: return (char)0x143;
                case 0xc24f: return (char)0xd3;
                case 0xc252: return (char)0x154;
                case 0xc253: return (char)0x15a;
                case 0xc255: return (char)0xda;
                case 0xc259: return (char)0xdd;
                case 0xc25a: return (char)0x179;
                case 0xc261: return (char)0xe1;
                case 0xc263: return (char)0x107;
                case 0xc265: return (char)0xe9;
                case 0xc267: return (char)0x1f5;
                case 0xc269: return (char)0xed;
                case 0xc26c: return (char)0x13a;
                case 0xc26e: return (char)0x144;
                case 0xc26f: return (char)0xf3;
                case 0xc272: return (char)0x155;
                case 0xc273: return (char)0x15b;
                case 0xc275: return (char)0xfa;
                case 0xc279: return (char)0xfd;
                case 0xc27a: return (char)0x17a;
                case 0xc341: return (char)0xc2;
                case 0xc343: return (char)0x108;
                case 0xc345: return (char)0xca;
                case 0xc347: return (char)0x11c;
                case 0xc348: return (char)0x124;
                case 0xc349: return (char)0xce;
                case 0xc34a: return (char)0x134;
                case 0xc34f: return (char)0xd4;
                case 0xc353: return (char)0x15c;
                case 0xc355: return (char)0xdb;
                case 0xc357: return (char)0x174;
                case 0xc359: return (char)0x176;
                case 0xc361: return (char)0xe2;
                case 0xc363: return (char)0x109;
                case 0xc365: return (char)0xea;
                case 0xc367: return (char)0x11d;
                case 0xc368: return (char)0x125;
                case 0xc369: return (char)0xee;
                case 0xc36a: return (char)0x135;
                case 0xc36f: return (char)0xf4;
                case 0xc373: return (char)0x15d;
                case 0xc375: return (char)0xfb;
                case 0xc377: return (char)0x175;
                case 0xc379: return (char)0x177;
                case 0xc441: return (char)0xc3;
                case 0xc449: return (char)0x128;
                case 0xc44e: return (char)0xd1;
                case 0xc44f: return (char)0xd5;
                case 0xc455: return (char)0x168;
                case 0xc461: return (char)0xe3;
                case 0xc469: return (char)0x129;
                case 0xc46e: return (char)0xf1;
                case 0xc46f: return (char)0xf5;
                case 0xc475: return (char)0x169;
                case 0xc541: return (char)0x100;
                case 0xc545: return (char)0x112;
                case 0xc549: return (char)0x12a;
                case 0xc54f: return (char)0x14c;
                case 0xc555: return (char)0x16a;
                case 0xc561: return (char)0x101;
                case 0xc565: return (char)0x113;
                case 0xc569: return (char)0x12b;
                case 0xc56f: return (char)0x14d;
                case 0xc575: return (char)0x16b;
                case 0xc620: return (char)0x2d8;
                case 0xc641: return (char)0x102;
                case 0xc647: return (char)0x11e;
                case 0xc655: return (char)0x16c;
                case 0xc661: return (char)0x103;
                case 0xc667: return (char)0x11f;
                case 0xc675: return (char)0x16d;
                case 0xc743: return (char)0x10a;
                case 0xc745: return (char)0x116;
                case 0xc747: return (char)0x120;
                case 0xc749: return (char)0x130;
                case 0xc75a: return (char)0x17b;
                case 0xc763: return (char)0x10b;
                case 0xc765: return (char)0x117;
                case 0xc767: return (char)0x121;
                case 0xc77a: return (char)0x17c;
                case 0xc820: return (char)0xa8;
                case 0xc841: return (char)0xc4;
                case 0xc845: return (char)0xcb;
                case 0xc849: return (char)0xcf;
                case 0xc84f: return (char)0xd6;
                case 0xc855: return (char)0xdc;
                case 0xc859: return (char)0x178;
                case 0xc861: return (char)0xe4;
                case 0xc865: return (char)0xeb;
                case 0xc869: return (char)0xef;
                case 0xc86f: return (char)0xf6;
                case 0xc875: return (char)0xfc;
                case 0xc879: return (char)0xff;
                case 0xca20: return (char)0x2da;
                case 0xca41: return (char)0xc5;
                case 0xca55: return (char)0x16e;
                case 0xca61: return (char)0xe5;
                case 0xca75: return (char)0x16f;
                case 0xcb20: return (char)0xb8;
                case 0xcb43: return (char)0xc7;
                case 0xcb47: return (char)0x122;
                case 0xcb4b: return (char)0x136;
                case 0xcb4c: return (char)0x13b;
                case 0xcb4e: return (char)0x145;
                case 0xcb52: return (char)0x156;
                case 0xcb53: return (char)0x15e;
                case 0xcb54: return (char)0x162;
                case 0xcb63: return (char)0xe7;
                case 0xcb6b: return (char)0x137;
                case 0xcb6c: return (char)0x13c;
                case 0xcb6e: return (char)0x146;
                case 0xcb72: return (char)0x157;
                case 0xcb73: return (char)0x15f;
                case 0xcb74: return (char)0x163;
                case 0xcd4f: return (char)0x150;
                case 0xcd55: return (char)0x170;
                case 0xcd6f: return (char)0x151;
                case 0xcd75: return (char)0x171;
                case 0xce20: return (char)0x2db;
                case 0xce41: return (char)0x104;
                case 0xce45: return (char)0x118;
                case 0xce49: return (char)0x12e;
                case 0xce55: return (char)0x172;
                case 0xce61: return (char)0x105;
                case 0xce65: return (char)0x119;
                case 0xce69: return (char)0x12f;
                case 0xce75: return (char)0x173;
                case 0xcf20: return (char)0x2c7;
                case 0xcf43: return (char)0x10c;
                case 0xcf44: return (char)0x10e;
                case 0xcf45: return (char)0x11a;
                case 0xcf4c: return (char)0x13d;
                case 0xcf4e: return (char)0x147;
                case 0xcf52: return (char)0x158;
                case 0xcf53: return (char)0x160;
                case 0xcf54: return (char)0x164;
                case 0xcf5a: return (char)0x17d;
                case 0xcf63: return (char)0x10d;
                case 0xcf64: return (char)0x10f;
                case 0xcf65: return (char)0x11b;
                case 0xcf6c: return (char)0x13e;
                case 0xcf6e: return (char)0x148;
                case 0xcf72: return (char)0x159;
                case 0xcf73: return (char)0x161;
                case 0xcf74: return (char)0x165;
                case 0xcf7a: return (char)0x17e;
            }
            // Returned for any key not listed; no case in the table yields char 0, so GetString
            // can treat this value as not-found without ambiguity.
            return char.MinValue;
        }

        /// <summary>
        /// Maps a single byte that is neither in 32–127 nor consumed as a two-byte lead; listed
        /// bytes get a replacement char, and the default case returns the byte's own value as a
        /// char.
        /// </summary>
        private char GetChar(int c)
        {
            switch (c)
            {
                // The entries below 0x20 cover only 0x10, 0x13, 0x14, 0x18, 0x19, 0x1C and 0x1D;
                // other control bytes fall to the default and keep their value.
                case 0x10: return (char)0x2010;
                case 0x13: return (char)0x2013;
                case 0x14: return (char)0x2014;
                case 0x18: return (char)0x2018;
                case 0x19: return (char)0x2019;
                case 0x1c: return (char)0x201c;
                case 0x1d: return (char)0x201d;
                // 0x8A becomes a line feed (0x0A); the other bytes from 0x80 to 0x9F have no case
                // and pass through unchanged.
                case 0x8a: return (char)0x0a;
                case 0xa0: return (char)0xa0;
                case 0xa1: return (char)0xa1;
                case 0xa2: return (char)0xa2;
                case 0xa3: return (char)0xa3;
                case 0xa5: return (char)0xa5;
                case 0xa7: return (char)0xa7;
                // Not every entry is an identity mapping: 0xA8, 0xB4 and 0xB8, among others,
                // return a different code point, so the table cannot be replaced by a range check.
                case 0xa8: return (char)0xa4;
                case 0xa9: return (char)0x02018;
                case 0xaa: return (char)0x0201c;
                case 0xab: return (char)0xab;
                case 0xac: return (char)0x2190;
                case 0xad: return (char)0x2191;
                case 0xae: return (char)0x2192;
                case 0xaf: return (char)0x2193;
                case 0xb0: return (char)0xb0;
                case 0xb1: return (char)0xb1;
                case 0xb2: return (char)0xb2;
                case 0xb3: return (char)0xb3;
                case 0xb4: return (char)0xd7;
                case 0xb5: return (char)0xb5;
                case 0xb6: return (char)0xb6;
                case 0xb7: return (char)0xb7;
                case 0xb8: return (char)0xf7;
                case 0xb9: return (char)0x2019;
                case 0xba: return (char)0x201d;
                case 0xbb: return (char)0xbb;
                case 0xbc: return (char)0xbc;
                case 0xbd: return (char)0xbd;
                case 0xbe: return (char)0xbe;
                case 0xbf: return (char)0xbf;
                // Cases from 0xD0 to 0xDF are standalone symbols outside the combining range.
                case 0xd0: return (char)0x2015;
                case 0xd1: return (char)0xb9;
                case 0xd2: return (char)0x2117;
                case 0xd3: return (char)0xa9;
                case 0xd4: return (char)0xae;
                case 0xd5: return (char)0x266a;
                case 0xd6: return (char)0xac;
                case 0xd7: return (char)0xa6;
                // 0xD8 to 0xDB, 0xDD and 0xDE have no case here, so they pass through with their
                // own value.
                case 0xdc: return (char)0x215b;
                case 0xdf: return (char)0x215e;
                case 0xe0: return (char)0x3a9;
                case 0xe1: return (char)0xc6;
                case 0xe2: return (char)0x110;
                case 0xe3: return (char)0xaa;
                case 0xe4: return (char)0x126;
                // 0xE5 has no case and passes through with its own value.
                case 0xe6: return (char)0x132;
                case 0xe7: return (char)0x13f;
                case 0xe8: return (char)0x141;
                case 0xe9: return (char)0xd8;
                case 0xea: return (char)0x152;
                case 0xeb: return (char)0xba;
                case 0xec: return (char)0xde;
                case 0xed: return (char)0x166;
                case 0xee: return (char)0x14a;
                case 0xef: return (char)0x149;
                case 0xf0: return (char)0x138;
                case 0xf1: return (char)0xe6;
                case 0xf2: return (char)0x111;
                case 0xf3: return (char)0xf0;
                case 0xf4: return (char)0x127;
                case 0xf5: return (char)0x131;
                case 0xf6: return (char)0x133;
                case 0xf7: return (char)0x140;
                case 0xf8: return (char)0x142;
                case 0xf9: return (char)0xf8;
                case 0xfa: return (char)0x153;
                case 0xfb: return (char)0xdf;
                case 0xfc: return (char)0xfe;
                case 0xfd: return (char)0x167;
                case 0xfe: return (char)0x14b;
                case 0xff: return (char)0xad;
                // Also reached by a lead byte in 0xC0–0xCF that is the last byte of the input,
                // which therefore comes out as the char with that same value.
                default: return (char)c;
            }
        }

        /// <summary>
        /// Walks the input with an index that the two-byte branch advances by an extra step, so
        /// each byte is consumed exactly once; a null input throws on input.Length, and an empty
        /// array yields an empty string.
        /// </summary>
        public string GetString(byte[] input)
        {
            var sb = new StringBuilder();

            for (var i = 0; i < input.Length; i++)
            {
                byte c = input[i];

                // The ASCII test comes first, so a byte in 32–127 never reaches either lookup.
                if (IsAscii(c))
                {
                    sb.Append((char)c);
                } else if (IsCombining(c) && HasNext(i, input.Length))
                {
                    // Consumes the second byte here so that the for loop's own increment moves
                    // past the pair; HasNext guarantees this index is within the array.
                    i++;
                    byte d = input[i];
                    var o = GetCombiningChar((c << 8) | d);
                    // On a miss the lead byte is dropped and the second byte is appended as a raw
                    // char without going through GetChar; for example, 0xC1 0x42 gives key 0xC142,
                    // which is not listed, so only 0x42 is appended.
                    sb.Append(o != char.MinValue ? o : (char)d);
                } else
                {
                    // Bytes below 32, bytes from 128 to 191, bytes from 0xD0 up, and a trailing
                    // lead byte all take this path.
                    sb.Append(GetChar(c));
                }
            }
            return sb.ToString();
        }
    }
}
