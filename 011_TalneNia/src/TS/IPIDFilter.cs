namespace TalneNia.TS
{
    /// <summary>
    /// A source that can be asked to deliver one more PID (RTSPHelper adds it to its SAT>IP
    /// stream; TSProcessor asks for PMT PIDs it finds in the PAT).
    /// </summary>
    public interface IPIDFilter
    {
        void AddPid(int pid);
    }
}
