// Stand-in for AForge.Video.DirectShow (DirectShow capture devices on Windows), which NuGet does
// not serve. It holds only what OtoscopyControl calls and stands in for the otoscope camera: it
// lists one capture device with the name and USB ids that OtoscopyControl looks for, and once
// started it raises NewFrame with a generated 1280x720 picture about ten times a second on its own
// thread until SignalToStop. It has no snapshot button, so it never raises SnapshotFrame.
using System.Drawing;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public FilterInfo(string name, string monikerString)
        {
            Name = name;
            MonikerString = monikerString;
        }

        public string Name { get; }
        public string MonikerString { get; }
    }

    public class FilterInfoCollection : List<FilterInfo>
    {
        public const string OtoscopeMoniker = @"@device:pnp:\\?\usb#vid_1bcf&pid_2085&mi_00#stand-in#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global";

        /// <summary>
        /// The stand-in has one video input device, the otoscope, and nothing in other categories.
        /// </summary>
        public FilterInfoCollection(Guid category)
        {
            if (category == FilterCategory.VideoInputDevice)
            {
                Add(new FilterInfo("HP HD Camera", OtoscopeMoniker));
            }
        }
    }

    public class VideoCapabilities
    {
        public VideoCapabilities(Size frameSize, int averageFrameRate)
        {
            FrameSize = frameSize;
            AverageFrameRate = averageFrameRate;
        }

        public Size FrameSize { get; }
        public int AverageFrameRate { get; }
    }

    public class VideoCaptureDevice
    {
        private readonly string _moniker;
        private Thread? _thread;
        private volatile bool _stopRequested;

        public VideoCaptureDevice(string deviceMoniker)
        {
            _moniker = deviceMoniker;
        }

        public event NewFrameEventHandler? NewFrame;
#pragma warning disable CS0067 // There is no snapshot button to raise it.
        public event NewFrameEventHandler? SnapshotFrame;
#pragma warning restore CS0067

        public VideoCapabilities[] VideoCapabilities { get; } = { new(new Size(640, 360), 10), new(new Size(1280, 720), 10) };
        public VideoCapabilities[] SnapshotCapabilities { get; } = { new(new Size(1280, 720), 0) };
        public VideoCapabilities? VideoResolution { get; set; }
        public VideoCapabilities? SnapshotResolution { get; set; }
        public bool ProvideSnapshots { get; set; }
        public bool IsRunning => _thread?.IsAlive == true;

        public void Start()
        {
            if (IsRunning)
            {
                return;
            }
            if (_moniker != FilterInfoCollection.OtoscopeMoniker)
            {
                throw new InvalidOperationException($"No capture device has the moniker {_moniker}.");
            }

            _stopRequested = false;
            _thread = new Thread(Capture) { IsBackground = true, Name = "Stand-in camera" };
            _thread.Start();
        }

        public void SignalToStop()
        {
            _stopRequested = true;
        }

        /// <summary>
        /// Draws a frame of the chosen size (1280x720 unless another capability was chosen): a
        /// reddish disc like an ear canal that drifts slowly, with the frame number and time.
        /// </summary>
        private void Capture()
        {
            Size size = VideoResolution?.FrameSize ?? new Size(1280, 720);
            int interval = 1000 / Math.Max(VideoResolution?.AverageFrameRate ?? 10, 1);
            using Font font = new(FontFamily.GenericSansSerif, 20);

            for (int frameNumber = 0; !_stopRequested; frameNumber++)
            {
                using (Bitmap frame = new(size.Width, size.Height))
                {
                    using (Graphics graphics = Graphics.FromImage(frame))
                    {
                        graphics.Clear(Color.FromArgb(40, 10, 10));
                        int radius = size.Height / 3;
                        int x = size.Width / 2 + (int)(Math.Sin(frameNumber / 20.0) * radius) - radius;
                        int y = size.Height / 2 - radius;
                        using Brush canal = new SolidBrush(Color.FromArgb(200, 120, 100));
                        graphics.FillEllipse(canal, x, y, 2 * radius, 2 * radius);
                        graphics.DrawString($"{frameNumber} {DateTime.Now:HH:mm:ss.f}", font, Brushes.White, 10, 10);
                    }
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                }
                Thread.Sleep(interval);
            }
        }
    }
}
