/*
 * List popup for metadata options, passing the options straight to SimpleListPopup.
 */
using System.Collections.Generic;
using NorveRix.Base;
using NorveRix;

namespace TalneNia
{
  public class MetadataSelectorPopup : SimpleListPopup
  {
    public MetadataSelectorPopup(List<object> availableOptions)
      : base(availableOptions)
    {
    }
  }
}
