/*
 * A list popup of selectable options that hands the options straight to the base popup.
 */
using System.Collections.Generic;
using TalneNia;

namespace TalneNia
{
    public class MetadataSelectorPopup : NorveRix.Base.SimpleListPopup
    {
        public MetadataSelectorPopup(List<object> availableOptions) : base(availableOptions)
        {
        }      
    }
}
