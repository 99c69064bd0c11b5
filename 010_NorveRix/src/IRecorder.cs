using System.Data.Common;

namespace NorveRix
{
    /// <summary>
    /// A capture device as the engine drives it. Implementations are found by this interface's
    /// name ("NorveRix.IRecorder") and configured per capture source.
    /// </summary>
    public interface IRecorder
    {
        int StartStream(ChannelMapping channelMapping, string target, out string reason);

        bool StopStream(int streamHandle);

        void StopAllStreams();

        int SwitchStream(Channel channel, ChannelMapping channelMapping, int ignoreHandle, string target);

        bool RollTo(int handle, string filename);

        bool StreamsAreActive();

        bool IsActiveHandle(int handle);

        bool IsLiveTVPossibleNow(Channel channel, int ignoreHandle);

        string GetMultiAvailable();

        string GetResourceIdentifier();

        /// <summary>
        /// A Device element for the server status XML, named by the capture source, with one
        /// Recording or LiveTV child per active stream.
        /// </summary>
        string GetStatus(string deviceFriendlyName);

        IChannelScanner GetDeviceScanner();

        void LoadConfiguration(int captureSourceOID);

        void SaveConfiguration(DbConnection connection, int captureSourceOID);
    }
}
