namespace TalneNia.TS
{
    /// <summary>
    /// A stream source that delivers only selected PIDs; TSProcessor asks it for each PMT PID
    /// the PAT names.
    /// </summary>
    public interface IPIDFilter
    {
        void AddPid(int pid);
    }
}
