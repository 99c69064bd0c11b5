/*
 * Carries one public integer field, Delta, and nothing else.
 */
namespace NorveRix
{
  public class MouseEventArgs
  {
    public int Delta;

  }
}
