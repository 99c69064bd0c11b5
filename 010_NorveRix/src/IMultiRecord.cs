using System.Collections.Generic;

namespace NorveRix
{
    /// <summary>
    /// A recorder that can record several channels at once, e.g. those sharing a multiplex.
    /// </summary>
    public interface IMultiRecord
    {
        bool IsMultiRecordPossible(ScheduledRecording requiredRecording, List<ScheduledRecording> overlappingRecordings);

        string GetMultiAvailable();
    }
}
