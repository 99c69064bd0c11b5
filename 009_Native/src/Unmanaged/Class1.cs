/*
 * Holds a public class whose only member is an empty constructor.
 */
namespace Unmanaged
{
    public class Class1
    {
        public Class1()
        {
        }
    }
}
