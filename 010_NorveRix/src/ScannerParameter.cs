namespace NorveRix
{
    /// <summary>
    /// One value a channel scan asks for. args is the list of choices (Select), the default
    /// (Boolean) or the default text (Text), and may be null.
    /// </summary>
    public class ScannerParameter
    {
        public string name;
        public ScannerParameterType type;
        public object args;
        public bool required;

        public ScannerParameter(string name, ScannerParameterType type, object args, bool required)
        {
            this.name = name;
            this.type = type;
            this.args = args;
            this.required = required;
        }
    }
}
