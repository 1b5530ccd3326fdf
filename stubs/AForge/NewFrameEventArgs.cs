// Stand-in for AForge.Video (see VideoCaptureDevice.cs): the frame event that a video source raises.
using System.Drawing;

namespace AForge.Video
{
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        public Bitmap Frame { get; }
    }

    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
}
