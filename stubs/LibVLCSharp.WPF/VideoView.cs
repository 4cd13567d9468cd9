// Stand-in for LibVLCSharp.WPF's VideoView (no registry here serves that package): it holds the player and renders nothing.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : ContentControl
    {
        public MediaPlayer MediaPlayer { get; set; }
    }
}
