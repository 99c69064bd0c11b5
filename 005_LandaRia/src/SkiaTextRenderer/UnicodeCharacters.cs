namespace SkiaTextRenderer
{
    /// <summary>
    /// Utility functions for Unicode characters
    /// </summary>
    public class UnicodeCharacters
    {
        /// <summary>
        /// LF
        /// </summary>
        public const char NewLine = '\n';

        /// <summary>
        /// CR
        /// </summary>
        public const char CarriageReturn = '\r';

        /// <summary>
        /// BS
        /// </summary>
        public const char NextCharNoChangeX = '\b';

        /// <summary>
        /// Space
        /// </summary>
        public const char Space = ' ';

        /// <summary>
        /// NBsp
        /// </summary>
        public const char NoBreakSpace = '\xA0';

    }
}
