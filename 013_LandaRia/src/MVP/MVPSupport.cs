/*
 * Keeps one shared, lazily created instance that turns integer scan codes into Windows Forms key
 * values. The private constructor fills a hashtable that maps each scan code to a key, passing
 * every entry through GetNamedMapping with a name and a default key. GetKeyMapping then answers
 * lookups against that table and returns Keys.None for any code that has no entry. Callers can
 * reach the instance only through GetInstance.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Collections;
using NorveRix;
using System.Web;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;

namespace LandaRia.MVP
{
    public class MVPSupport
    {
        /// <summary>
        /// Stays null until the first GetInstance call creates the instance; every later call
        /// returns that same object.
        /// </summary>
        private static MVPSupport singleton = null;

        Process mvpTranscodeProcess = null;

        /// <summary>
        /// keyMappings is declared further down, but its field initializer runs before this body,
        /// so the table already exists when entries are added. Assigning by index replaces any
        /// earlier entry for the same scan code instead of throwing, which Hashtable.Add would do.
        /// </summary>
        private MVPSupport() 
        {
            // Key mappings
            keyMappings[16] = GetNamedMapping("NAVLEFT", Keys.Left);
            keyMappings[17] = GetNamedMapping("NAVRIGHT", Keys.Right);
            keyMappings[18] = GetNamedMapping("NAVUP", Keys.Up);
            keyMappings[19] = GetNamedMapping("NAVDOWN", Keys.Down);
            keyMappings[13] = GetNamedMapping("OK", Keys.Enter);

            keyMappings[1] = GetNamedMapping("0", Keys.D0);
            keyMappings[2] = GetNamedMapping("1", Keys.D1);
            keyMappings[3] = GetNamedMapping("2", Keys.D2);
            keyMappings[4] = GetNamedMapping("3", Keys.D3);
            keyMappings[5] = GetNamedMapping("4", Keys.D4);
            keyMappings[6] = GetNamedMapping("5", Keys.D5);
            keyMappings[7] = GetNamedMapping("6", Keys.D6);
            keyMappings[8] = GetNamedMapping("7", Keys.D7);
            keyMappings[9] = GetNamedMapping("8", Keys.D8);
            keyMappings[10] = GetNamedMapping("9", Keys.D9);

            keyMappings[30] = GetNamedMapping("MENU", Keys.Home);
            keyMappings[21] = GetNamedMapping("MUTE", Keys.Control | Keys.M);
            keyMappings[32] = GetNamedMapping("BACK", Keys.Escape);

            keyMappings[28] = GetNamedMapping("PAUSE", Keys.Control | Keys.Q);
            keyMappings[25] = GetNamedMapping("PLAY", Keys.Control | Keys.P);
            keyMappings[27] = GetNamedMapping("STOP", Keys.Control | Keys.S);
            keyMappings[42] = GetNamedMapping("SKIPREV", Keys.Control | Keys.Space | Keys.MButton | Keys.LButton);
            keyMappings[43] = GetNamedMapping("SKIPFWD", Keys.Control | Keys.Space | Keys.MButton | Keys.LButton | Keys.RButton);
            keyMappings[15] = GetNamedMapping("FASTFWD", Keys.Control | Keys.F);
            keyMappings[14] = GetNamedMapping("REWIND", Keys.Control | Keys.D);

            keyMappings[36] = GetNamedMapping("RED", Keys.Control | Keys.R);
            keyMappings[37] = GetNamedMapping("GREEN", Keys.Control | Keys.G);
            keyMappings[39] = GetNamedMapping("BLUE", Keys.Control | Keys.B);
            keyMappings[38] = GetNamedMapping("YELLOW", Keys.Control | Keys.Y);
                        
            keyMappings[35] = GetNamedMapping("GO", Keys.F11);

            keyMappings[31] = GetNamedMapping("GUIDE", Keys.F1);
            keyMappings[44] = GetNamedMapping("TV", Keys.F2);
            keyMappings[45] = GetNamedMapping("VIDEOS", Keys.F3);
            keyMappings[46] = GetNamedMapping("MUSIC", Keys.F4);
            keyMappings[47] = GetNamedMapping("PICTURES", Keys.F5);
            keyMappings[48] = GetNamedMapping("RADIO", Keys.F6);

            keyMappings[56] = GetNamedMapping("RECORDINGS", Keys.F8);

            keyMappings[51] = GetNamedMapping("CHNLUP", Keys.PageUp);
            keyMappings[52] = GetNamedMapping("CHNLDOWN", Keys.PageDown);

            keyMappings[49] = GetNamedMapping("VOLUP", Keys.Oemplus);
            keyMappings[50] = GetNamedMapping("VOLDOWN", Keys.OemMinus);
            
            keyMappings[40] = GetNamedMapping("FUNC", Keys.O | Keys.Control);
            keyMappings[26] = GetNamedMapping("REC", Keys.K | Keys.Control);

            keyMappings[53] = GetNamedMapping("CHNLPREV", Keys.Control | Keys.W);
        }

        private Keys GetNamedMapping(string key, Keys defaultKey)
        {
            return (defaultKey);
        }

        public static MVPSupport GetInstance()
        {
            if (singleton == null)
            {
                singleton = new MVPSupport();
            }
            return (singleton);
        }

        /// <summary>
        /// Keys are boxed int scan codes and values are boxed Keys values. Within this class, only
        /// the constructor writes to the table.
        /// </summary>
        Hashtable keyMappings = new Hashtable();
        /// <summary>
        /// Unboxes the stored Keys for a known code. For example, GetKeyMapping(13) returns
        /// Keys.Enter, while 11, which the constructor never assigns, returns Keys.None. Contains
        /// finds the entry because a boxed int compares equal to another boxed int of the same
        /// value.
        /// </summary>
        public Keys GetKeyMapping(int scanCode)
        {
            if (keyMappings.Contains(scanCode))
                return ((Keys)keyMappings[scanCode]);
            return(Keys.None);
        }

        Hashtable mvpFileMappings = new Hashtable();
    }
}
