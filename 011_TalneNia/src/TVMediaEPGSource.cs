/*
 * Declares TVMediaEPGSource as a class with no members.
 */
using NorveRix;

namespace TalneNia
{
    public class TVMediaEPGSource
    {
    }
}
