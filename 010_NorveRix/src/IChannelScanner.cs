using System.Collections.Generic;

namespace NorveRix
{
    /// <summary>
    /// A device's channel scan: the parameters it asks for, then start, poll and stop.
    /// </summary>
    public interface IChannelScanner
    {
        List<ScannerParameter> GetScanParameters();

        bool StartScan(Dictionary<string, string> parameters, out string reason);

        List<Channel> GetScanStatus(out string status);

        bool ScanComplete();

        void StopScan();

        /// <summary>
        /// Called before the channels found are saved.
        /// </summary>
        void PreSave();
    }
}
