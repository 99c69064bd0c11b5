/*
 * Declares an empty PlaybackHelper class with no fields or methods.
 */
using NorveRix;
using System.Windows.Forms;
using TalneNia;
using LandaRia.Utility;
using SlimDX.Direct3D9;

namespace LandaRia.Players
{
    public class PlaybackHelper
    {
    }
}
