using System.Windows.Forms;

namespace TalneNia
{
  /// <summary>
  /// Base of the per-standard tuner settings pages (ATSC, DVB-C, DVB-S, DVB-T): each page edits
  /// the digital recorder it is given, and Save writes the page's choices back to it.
  /// </summary>
  public class DigitalBaseSettings : UserControl
  {
    protected DigitalRecorder digitalRecorder;

    public DigitalBaseSettings(DigitalRecorder digitalRecorder)
    {
      this.digitalRecorder = digitalRecorder;
    }

    /// <summary>
    /// A page with nothing to store leaves the recorder as it is.
    /// </summary>
    public virtual void Save()
    {
    }
  }
}
