/*
 * A source with no reader of its own; bytes arrive only through Write.
 */
namespace TalneNia.Shim
{
    public class InputSourceData : InputSource
    {
        public InputSourceData()
        {
        }
    }
}
