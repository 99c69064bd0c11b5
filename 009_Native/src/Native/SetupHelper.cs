/*
 * Public class with no members, giving callers only a default constructor.
 */
using NorveRix;

namespace Native
{
  public class SetupHelper
  {
  }
}
