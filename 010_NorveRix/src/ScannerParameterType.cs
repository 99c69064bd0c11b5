namespace NorveRix
{
    /// <summary>
    /// The scanners of different generations name the same three kinds differently; the aliases
    /// share the values of Text, Boolean and Select.
    /// </summary>
    public enum ScannerParameterType
    {
        Text = 0,
        Boolean = 1,
        Select = 2,

        STRING = Text,
        SingleString = Text,
        Checkbox = Boolean,
        COMBO = Select,
        SingleSelection = Select
    }
}
