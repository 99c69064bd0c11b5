namespace TalneNia.TS
{
    /// <summary>
    /// Told by TSSectionParserPAT about each program of the PAT: its service (program) number and
    /// the PID that carries its PMT.
    /// </summary>
    public interface ICallbackPAT
    {
        void AddService(int service_id, int pmt_pid);
    }
}
