/*
 * Declares an internal RecordUntilPopup class with only an empty constructor.
 */
using System.Windows.Forms;
using LandaRia.Controls;

namespace LandaRia.TV
{
    class RecordUntilPopup
    {
        public RecordUntilPopup()
        { }
    }
}
