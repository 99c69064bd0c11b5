namespace TalneNia.Writer
{
    /// <summary>
    /// Receives transport stream bytes: a file sink, an input source's fan-out or an EPG parser.
    /// </summary>
    public interface ITSWriter
    {
        void Write(byte[] data, int offset, int length);

        void RollTo(string filename);

        void Close();
    }
}
