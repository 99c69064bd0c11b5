namespace NorveRix
{
    /// <summary>
    /// Marks a recorder whose streams can roll over to a new file without stopping (RollTo).
    /// </summary>
    public interface IRecorderRollOver
    {
    }
}
