namespace NorveRix
{
    /// <summary>
    /// A transport stream recorder that takes several PIDs in one call.
    /// </summary>
    public interface IRecorderTS2
    {
        void AddPids(int handle, int[] pids);
    }
}
