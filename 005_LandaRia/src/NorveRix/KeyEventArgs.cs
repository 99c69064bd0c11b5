using System;
using System.Linq;

namespace NorveRix
{
    /// <summary>
    /// Key codes in the low 16 bits, and the Shift, Control and Alt flags in the upper bits, the
    /// same layout as System.Windows.Forms.Keys. Several names share a value, such as Return and
    /// Enter.
    /// </summary>
    public enum Keys     // see System.Windows.Forms.Keys
    {

        /// <summary>
        /// The mask to extract key code from a key value. This enum is read-only.
        /// </summary>
        KeyCode = 65535,

        /// <summary>
        /// No key pressed.
        /// </summary>
        None = 0,
        LButton = 1,
        RButton = 2,

        /// <summary>
        /// The CANCEL key.
        /// </summary>
        Cancel = 3,
        MButton = 4,
        XButton1 = 5,
        XButton2 = 6,

        /// <summary>
        /// The BACKSPACE key.
        /// </summary>
        Back = 8,

        /// <summary>
        /// The TAB key.
        /// </summary>
        Tab = 9,

        /// <summary>
        /// The LINEFEED key.
        /// </summary>
        LineFeed = 10,

        /// <summary>
        /// The CLEAR key.
        /// </summary>
        Clear = 12,

        /// <summary>
        /// The RETURN key.
        /// </summary>
        Return = 13,

        /// <summary>
        /// The ENTER key.
        /// </summary>
        Enter = 13,

        /// <summary>
        /// The SHIFT key.
        /// </summary>
        ShiftKey = 16,

        /// <summary>
        /// The CTRL key.
        /// </summary>
        ControlKey = 17,

        /// <summary>
        /// The ALT key.
        /// </summary>
        Menu = 18,

        /// <summary>
        /// The PAUSE key.
        /// </summary>
        Pause = 19,

        /// <summary>
        /// The CAPS LOCK key.
        /// </summary>
        Capital = 20,

        /// <summary>
        /// The IME Kana mode key.
        /// </summary>
        KanaMode = 21,

        /// <summary>
        /// The ESC key.
        /// </summary>
        Escape = 27,

        /// <summary>
        /// The SPACEBAR key.
        /// </summary>
        Space = 32,

        /// <summary>
        /// The PAGE UP key.
        /// </summary>
        Prior = 33,
        PageUp = 33,

        /// <summary>
        /// The PAGE DOWN key.
        /// </summary>
        Next = 34,
        PageDown = 34,

        /// <summary>
        /// The END key.
        /// </summary>
        End = 35,

        /// <summary>
        /// The HOME key.
        /// </summary>
        Home = 36,

        /// <summary>
        /// The LEFT ARROW key.
        /// </summary>
        Left = 37,

        /// <summary>
        /// The UP ARROW key.
        /// </summary>
        Up = 38,

        /// <summary>
        /// The RIGHT ARROW key.
        /// </summary>
        Right = 39,

        /// <summary>
        /// The DOWN ARROW key.
        /// </summary>
        Down = 40,

        /// <summary>
        /// The SELECT key.
        /// </summary>
        Select = 41,

        /// <summary>
        /// The PRINT key.
        /// </summary>
        Print = 42,

        /// <summary>
        /// The EXECUTE key.
        /// </summary>
        Execute = 43,

        /// <summary>
        /// The PRINT SCREEN key.
        /// </summary>
        PrintScreen = 44,

        /// <summary>
        /// The INS key.
        /// </summary>
        Insert = 45,

        /// <summary>
        /// The DEL key.
        /// </summary>
        Delete = 46,

        /// <summary>
        /// The HELP key.
        /// </summary>
        Help = 47,

        /// <summary>
        ///      The 0 key.
        /// </summary>
        D0 = 48,

        /// <summary>
        ///      The 1 key.
        /// </summary>
        D1 = 49,

        /// <summary>
        ///      The 2 key.
        /// </summary>
        D2 = 50,

        /// <summary>
        ///      The 3 key.
        /// </summary>
        D3 = 51,

        /// <summary>
        ///      The 4 key.
        /// </summary>
        D4 = 52,

        /// <summary>
        ///      The 5 key.
        /// </summary>
        D5 = 53,

        /// <summary>
        ///      The 6 key.
        /// </summary>
        D6 = 54,

        /// <summary>
        ///      The 7 key.
        /// </summary>
        D7 = 55,

        /// <summary>
        ///      The 8 key.
        /// </summary>
        D8 = 56,

        /// <summary>
        ///      The 9 key.
        /// </summary>
        D9 = 57,

        /// <summary>
        /// The A key.
        /// </summary>
        A = 65,

        /// <summary>
        /// The B key.
        /// </summary>
        B = 66,

        /// <summary>
        /// The C key.
        /// </summary>
        C = 67,

        /// <summary>
        /// The D key.
        /// </summary>
        D = 68,

        /// <summary>
        /// The E key.
        /// </summary>
        E = 69,

        /// <summary>
        /// The F key.
        /// </summary>
        F = 70,

        /// <summary>
        /// The G key.
        /// </summary>
        G = 71,

        /// <summary>
        /// The H key.
        /// </summary>
        H = 72,

        /// <summary>
        /// The I key.
        /// </summary>
        I = 73,

        /// <summary>
        /// The J key.
        /// </summary>
        J = 74,

        /// <summary>
        /// The K key.
        /// </summary>
        K = 75,

        /// <summary>
        /// The L key.
        /// </summary>
        L = 76,

        /// <summary>
        /// The M key.
        /// </summary>
        M = 77,

        /// <summary>
        /// The N key.
        /// </summary>
        N = 78,

        /// <summary>
        /// The O key.
        /// </summary>
        O = 79,

        /// <summary>
        /// The P key.
        /// </summary>
        P = 80,

        /// <summary>
        /// The Q key.
        /// </summary>
        Q = 81,

        /// <summary>
        /// The R key.
        /// </summary>
        R = 82,

        /// <summary>
        /// The S key.
        /// </summary>
        S = 83,

        /// <summary>
        /// The T key.
        /// </summary>
        T = 84,

        /// <summary>
        /// The U key.
        /// </summary>
        U = 85,

        /// <summary>
        /// The V key.
        /// </summary>
        V = 86,

        /// <summary>
        /// The W key.
        /// </summary>
        W = 87,

        /// <summary>
        /// The X key.
        /// </summary>
        X = 88,

        /// <summary>
        /// The Y key.
        /// </summary>
        Y = 89,

        /// <summary>
        /// The Z key.
        /// </summary>
        Z = 90,

        /// <summary>
        /// The left Windows logo key (Microsoft Natural Keyboard).
        /// </summary>
        LWin = 91,

        /// <summary>
        /// The right Windows logo key (Microsoft Natural Keyboard).
        /// </summary>
        RWin = 92,

        /// <summary>
        /// The application key (Microsoft Natural Keyboard).
        /// </summary>
        Apps = 93,

        /// <summary>
        /// The computer sleep key.
        /// </summary>
        Sleep = 95,

        /// <summary>
        /// The 0 key on the numeric keypad.
        /// </summary>
        NumPad0 = 96,

        /// <summary>
        /// The 1 key on the numeric keypad.
        /// </summary>
        NumPad1 = 97,

        /// <summary>
        /// The 2 key on the numeric keypad.
        /// </summary>
        NumPad2 = 98,

        /// <summary>
        /// The 3 key on the numeric keypad.
        /// </summary>
        NumPad3 = 99,

        /// <summary>
        /// The 4 key on the numeric keypad.
        /// </summary>
        NumPad4 = 100,

        /// <summary>
        /// The 5 key on the numeric keypad.
        /// </summary>
        NumPad5 = 101,

        /// <summary>
        /// The 6 key on the numeric keypad.
        /// </summary>
        NumPad6 = 102,

        /// <summary>
        /// The 7 key on the numeric keypad.
        /// </summary>
        NumPad7 = 103,

        /// <summary>
        /// The 8 key on the numeric keypad.
        /// </summary>
        NumPad8 = 104,

        /// <summary>
        /// The 9 key on the numeric keypad.
        /// </summary>
        NumPad9 = 105,

        /// <summary>
        /// The multiply key.
        /// </summary>
        Multiply = 106,

        /// <summary>
        /// The add key.
        /// </summary>
        Add = 107,

        /// <summary>
        /// The separator key.
        /// </summary>
        Separator = 108,

        /// <summary>
        /// The subtract key.
        /// </summary>
        Subtract = 109,

        /// <summary>
        /// The decimal key.
        /// </summary>
        Decimal = 110,

        /// <summary>
        /// The divide key.
        /// </summary>
        Divide = 111,

        /// <summary>
        /// The F1 key.
        /// </summary>
        F1 = 112,

        /// <summary>
        /// The F2 key.
        /// </summary>
        F2 = 113,

        /// <summary>
        /// The F3 key.
        /// </summary>
        F3 = 114,

        /// <summary>
        /// The F4 key.
        /// </summary>
        F4 = 115,

        /// <summary>
        /// The F5 key.
        /// </summary>
        F5 = 116,

        /// <summary>
        /// The F6 key.
        /// </summary>
        F6 = 117,

        /// <summary>
        /// The F7 key.
        /// </summary>
        F7 = 118,

        /// <summary>
        /// The F8 key.
        /// </summary>
        F8 = 119,

        /// <summary>
        /// The F9 key.
        /// </summary>
        F9 = 120,

        /// <summary>
        /// The F10 key.
        /// </summary>
        F10 = 121,

        /// <summary>
        /// The F11 key.
        /// </summary>
        F11 = 122,

        /// <summary>
        /// The F12 key.
        /// </summary>
        F12 = 123,

        /// <summary>
        /// The F13 key.
        /// </summary>
        F13 = 124,

        /// <summary>
        /// The F14 key.
        /// </summary>
        F14 = 125,

        /// <summary>
        /// The F15 key.
        /// </summary>
        F15 = 126,

        /// <summary>
        /// The F16 key.
        /// </summary>
        F16 = 127,

        /// <summary>
        /// The F17 key.
        /// </summary>
        F17 = 128,

        /// <summary>
        /// The F18 key.
        /// </summary>
        F18 = 129,

        /// <summary>
        /// The F19 key.
        /// </summary>
        F19 = 130,

        /// <summary>
        /// The F20 key.
        /// </summary>
        F20 = 131,

        /// <summary>
        /// The F21 key.
        /// </summary>
        F21 = 132,

        /// <summary>
        /// The F22 key.
        /// </summary>
        F22 = 133,

        /// <summary>
        /// The F23 key.
        /// </summary>
        F23 = 134,

        /// <summary>
        /// The F24 key.
        /// </summary>
        F24 = 135,

        /// <summary>
        /// The NUM LOCK key.
        /// </summary>
        NumLock = 144,

        /// <summary>
        /// The SCROLL LOCK key.
        /// </summary>
        Scroll = 145,

        /// <summary>
        /// The left SHIFT key.
        /// </summary>
        LShiftKey = 160,

        /// <summary>
        /// The right SHIFT key.
        /// </summary>
        RShiftKey = 161,

        /// <summary>
        /// The left CTRL key.
        /// </summary>
        LControlKey = 162,

        /// <summary>
        /// The right CTRL key.
        /// </summary>
        RControlKey = 163,

        /// <summary>
        /// The left ALT key.
        /// </summary>
        LMenu = 164,

        /// <summary>
        /// The right ALT key.
        /// </summary>
        RMenu = 165,

        /// <summary>
        /// The browser back key (Windows 2000 or later).
        /// </summary>
        BrowserBack = 166,

        /// <summary>
        /// The browser forward key (Windows 2000 or later).
        /// </summary>
        BrowserForward = 167,

        /// <summary>
        /// The browser refresh key (Windows 2000 or later).
        /// </summary>
        BrowserRefresh = 168,

        /// <summary>
        /// The browser stop key (Windows 2000 or later).
        /// </summary>
        BrowserStop = 169,

        /// <summary>
        /// The browser search key (Windows 2000 or later).
        /// </summary>
        BrowserSearch = 170,

        /// <summary>
        /// The browser favorites key (Windows 2000 or later).
        /// </summary>
        BrowserFavorites = 171,

        /// <summary>
        /// The browser home key (Windows 2000 or later).
        /// </summary>
        BrowserHome = 172,

        /// <summary>
        /// The volume mute key (Windows 2000 or later).
        /// </summary>
        VolumeMute = 173,

        /// <summary>
        /// The volume down key (Windows 2000 or later).
        /// </summary>
        VolumeDown = 174,

        /// <summary>
        /// The volume up key (Windows 2000 or later).
        /// </summary>
        VolumeUp = 175,

        /// <summary>
        /// The media next track key (Windows 2000 or later).
        /// </summary>
        MediaNextTrack = 176,

        /// <summary>
        /// The media previous track key (Windows 2000 or later).
        /// </summary>
        MediaPreviousTrack = 177,

        /// <summary>
        /// The media Stop key (Windows 2000 or later).
        /// </summary>
        MediaStop = 178,

        /// <summary>
        /// The media play pause key (Windows 2000 or later).
        /// </summary>
        MediaPlayPause = 179,

        /// <summary>
       ///      The launch mail key (Windows 2000 or later).
        /// </summary>
        LaunchMail = 180,

        /// <summary>
        /// The select media key (Windows 2000 or later).
        /// </summary>
        SelectMedia = 181,

        /// <summary>
        /// The start application one key (Windows 2000 or later).
        /// </summary>
        LaunchApplication1 = 182,

        /// <summary>
        /// The start application two key (Windows 2000 or later).
        /// </summary>
        LaunchApplication2 = 183,

        /// <summary>
        /// The OEM Semicolon key on a US standard keyboard (Windows 2000 or
        ///      later).
        /// </summary>
        OemSemicolon = 186,

        /// <summary>
        /// The OEM 1 key.
        /// </summary>
        Oem1 = 186,

        /// <summary>
        /// The OEM plus key on any country/region keyboard (Windows 2000 or
        ///      later).
        /// </summary>
        Oemplus = 187,

        /// <summary>
        /// The OEM comma key on any country/region keyboard (Windows 2000 or
        ///      later).
        /// </summary>
        Oemcomma = 188,

        /// <summary>
        /// The OEM minus key on any country/region keyboard (Windows 2000 or
        ///      later).
        /// </summary>
        OemMinus = 189,

        /// <summary>
        /// The OEM period key on any country/region keyboard (Windows 2000 or
        ///      later).
        /// </summary>
        OemPeriod = 190,

        /// <summary>
        /// The OEM question mark key on a US standard keyboard (Windows 2000 or
        ///      later).
        /// </summary>
        OemQuestion = 191,

        /// <summary>
        /// The OEM 2 key.
        /// </summary>
        Oem2 = 191,

        /// <summary>
        /// The OEM tilde key on a US standard keyboard (Windows 2000 or later).
        /// </summary>
        Oemtilde = 192,

        /// <summary>
        /// The OEM 3 key.
        /// </summary>
        Oem3 = 192,

        /// <summary>
        /// The OEM open bracket key on a US standard keyboard (Windows 2000 or
        ///      later).
        /// </summary>
        OemOpenBrackets = 219,

        /// <summary>
        /// The OEM 4 key.
        /// </summary>
        Oem4 = 219,

        /// <summary>
        /// The OEM pipe key on a US standard keyboard (Windows 2000 or later).
        /// </summary>
        OemPipe = 220,

        /// <summary>
        /// The OEM 5 key.
        /// </summary>
        Oem5 = 220,

        /// <summary>
        /// The OEM close bracket key on a US standard keyboard (Windows 2000 or
        ///      later).
        /// </summary>
        OemCloseBrackets = 221,

        /// <summary>
        /// The OEM 6 key.
        /// </summary>
        Oem6 = 221,

        /// <summary>
        /// The OEM singled/double quote key on a US standard keyboard (Windows
        ///      2000 or later).
        /// </summary>
        OemQuotes = 222,

        /// <summary>
        /// The OEM 7 key.
        /// </summary>
        Oem7 = 222,

        /// <summary>
        /// The OEM 8 key.
        /// </summary>
        Oem8 = 223,

        /// <summary>
        /// The OEM angle bracket or backslash key on the RT 102 key keyboard
        ///      (Windows 2000 or later).
        /// </summary>
        OemBackslash = 226,

        /// <summary>
        /// The OEM 102 key.
        /// </summary>
        Oem102 = 226,

        /// <summary>
        /// The PROCESS KEY key.
        /// </summary>
        ProcessKey = 229,

        /// <summary>
        /// Used to pass Unicode characters as if they were keystrokes. The
        ///      Packet key value is the low word of a 32-bit virtual-key value used
        ///      for non-keyboard input methods.
        /// </summary>
        Packet = 231,

        /// <summary>
        /// The ATTN key.
        /// </summary>
        Attn = 246,

        /// <summary>
        ///      The CrSel key.
        /// </summary>
        Crsel = 247,

        /// <summary>
        ///      The ExSel key.
        /// </summary>
        Exsel = 248,

        /// <summary>
        ///      The ERASE EOF key.
        /// </summary>
        EraseEof = 249,

        /// <summary>
        ///      The PLAY key.
        /// </summary>
        Play = 250,

        /// <summary>
        ///      The ZOOM key.
        /// </summary>
        Zoom = 251,

        /// <summary>
        ///      A constant reserved for future use.
        /// </summary>
        NoName = 252,

        /// <summary>
        /// The PA1 key.
        /// </summary>
        Pa1 = 253,

        /// <summary>
        ///      The CLEAR key.
        /// </summary>
        OemClear = 254,

        /// <summary>
        /// The bitmask to extract modifiers from a key value. This enum is
        ///      read-only.
        /// </summary>
        Modifiers = -65536,

        /// <summary>
        /// The SHIFT modifier key.
        /// </summary>
        Shift = 65536,

        /// <summary>
        ///      The CTRL modifier key.
        /// </summary>
        Control = 131072,

        /// <summary>
        ///      The ALT modifier key.
        /// </summary>
        Alt = 262144
    }

    /// <summary>
    /// Platform-neutral key event data. Its fields mirror those of
    /// System.Windows.Forms.KeyEventArgs.
    /// </summary>
    public class KeyEventArgs
    {
        // Summary:
        //      Gets a value that indicates whether the CTRL key was pressed.
        //
        // Returns:
        //      true if the key was pressed; otherwise, false.
        public bool Control;

        // Summary:
        //     Gets a value indicating whether the ALT key was pressed.
        //
        // Returns:
        //     true if the ALT key was pressed; otherwise, false.
        public bool Alt;

        // Summary:
        //      Gets a value indicating whether the SHIFT key was pressed.
        //
        // Returns:
        //      true if the SHIFT key was pressed; otherwise, false.
        public bool Shift;

        // Summary:
        //      Gets the keyboard code for a KeyDown or KeyUp event.
        //
        // Returns:
        //      A System.Windows.Forms.Keys value that is the key code for the event.
        public Keys KeyCode;

        // Summary:
        //      Gets the keyboard value for a KeyDown or KeyUp event.
        //
        // Returns:
        //      The keyboard code for a KeyDown or KeyUp event.
        public int KeyValue;

        // Summary:
        //      Gets the key data for a KeyDown or KeyUp event.
        //
        // Returns:
        //      A System.Windows.Forms.Keys that represents the key data for a KeyDown or
        //      KeyUp event.
        public Keys KeyData;

        // Summary:
        //      Gets or sets a value indicating whether the event was handled.
        //
        // Returns:
        //      true if the event was handled; otherwise, false.
        public bool Handled;

        // Summary:
        //      Gets or sets a value indicating whether the key event should be passed on
        //      to the underlying control.
        //
        // Returns:
        //      true if the key event should not be sent to the control; otherwise, false.
        public bool SuppressKeyPress;

        // Summary:
        //     initializes a new instance of the System.Windows.Forms.KeyEventArgs class.
        //
        // Parameters — "key"
        //      One of the System.Windows.Forms.Keys values that represents the key that was
        //      pressed.
        public KeyEventArgs(Keys key)
        {
            // The modifier flags are read before the key is masked, because the masking clears
            // them.
            if ((key & Keys.Shift) != Keys.None)
                Shift = true;

            if ((key & Keys.Control) != Keys.None)
                Control = true;

            if ((key & Keys.Alt) != Keys.None)
                Alt = true;

            // Only the low 8 bits are kept, so KeyCode, KeyValue and KeyData all hold the bare
            // key, and KeyData never carries modifiers. For example, Keys.Control | Keys.A
            // (131137) gives A (65) with Control set.
            key = key & (Keys)0xFF;
            KeyCode = key;

            KeyValue = (int)key;
            KeyData = key;
        }
    }

    /// <summary>
    /// Carries the character for a key press.
    /// </summary>
    public class KeyPressEventArgs
    {//Summary:
        //      Gets or sets the character corresponding to the key pressed.
        //
        // Returns:
        //      The ASCII character that corresponds to the key pressed.
        public char KeyChar;

        // Summary:
        //      initializes a new instance of the System.Windows.Forms.KeyPressEventArgs
        //      class.
        //
        // Parameters — "KeyChar"
        //      The ASCII character corresponding to the key the user pressed.

        public KeyPressEventArgs(Char KeyChar)
        {
            this.KeyChar = KeyChar;
        }
    }
}
