using TalneNia.Writer;

namespace NorveRix
{
    /// <summary>
    /// A recorder that can hand its transport stream to a writer, such as an EPG parser, with
    /// only the PIDs asked for. Built in TalneNia, beside ITSWriter.
    /// </summary>
    public interface IRecorderTS
    {
        int StartStreamWithCallback(ChannelMapping channelMapping, string target, out string reason, ITSWriter callback, int[] pids);

        void AddPid(int handle, int pid);

        void RemoveActiveHandle(int handle);
    }
}
