/*
 * Drives an otoscope camera's live preview and picture capture for the current exam, and saves
 * that exam for the selected patient. A background task started in the constructor polls every 500
 * ms while MainWorker.IsAppRunning. Unless the user stopped the camera, it starts it, and it stops
 * the camera once the loop ends. Each capture-thread frame is adjusted with the slider values,
 * stored as CurrentFrame under frameLock and shown in the preview. Taking a picture, by button or
 * camera snapshot, adds CurrentFrame as JPEG to MainWorker.CurrentExam, and saving persists that
 * exam and replaces it with an empty one.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AForge.Video;
using AForge.Video.DirectShow;
using ResonanceCloudBridge.CustomControls;
using ResonanceCloudBridge.Entities;
using DrawingGraphics = System.Drawing.Graphics;

namespace ResonanceCloudBridge.Pages
{
    /// <summary>
    /// Interaction logic for OtoscopyControl.xaml
    /// </summary>
    public partial class OtoscopyControl : UserControl
    {
        /// <summary>
        /// Set when the user stops the camera so the background loop doesn't restart it; a manual
        /// start clears it again.
        /// </summary>
        private bool ManualStop = false;
        private VideoCaptureDevice Camera;
        private bool IsRecording = false;
        /// <summary>
        /// The defaults of 0, 1 and 1 leave frames unchanged: no brightness offset, unit contrast
        /// and no zoom.
        /// </summary>
        private double Brightness = 0.0;
        private double Contrast = 1.0;
        private double ZoomFactor = 1.0;
        private bool IsLeftEar = false;
        /// <summary>
        /// The latest processed frame, written by the capture thread and read when a picture is
        /// taken; replaced frames are disposed, so access goes through frameLock.
        /// </summary>
        private Bitmap CurrentFrame = null;
        private readonly object frameLock = new();

        public event EventHandler OtoscopyExamSaved;

        public OtoscopyControl()
        {
            InitializeComponent();

            // Runs off the UI thread, so UI changes go through Dispatcher.Invoke; if no matching
            // device is found, StartCamera returns and the next pass, 500 ms later, tries again.
            Task autoStart = new(() =>
            {
                while (MainWorker.IsAppRunning)
                {
                    if (!ManualStop)
                    {
                        if (Camera == null || !Camera.IsRunning)
                        {
                            StartCamera();
                        }

                        Dispatcher.Invoke(() =>
                        {
                            // Reflects the camera's actual running state on every pass, not only
                            // after an explicit start or stop.
                            TakePictureButton.IsEnabled = Camera != null && Camera.IsRunning;
                            TakePictureButton.Opacity = TakePictureButton.IsEnabled ? 1 : 0.3;
                        });
                    }
                    Thread.Sleep(500);
                }

                if (Camera != null && Camera.IsRunning)
                {
                    StopCamera();
                }
            });
            autoStart.Start();
        }

        private void OtoscopyControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The capture thread reads these values on each frame, so slider changes apply from
            // the next frame without restarting the camera.
            BrightnessSlider.ValueChanged += (_, args) => { Brightness = args.NewValue; };
            ContrastSlider.ValueChanged += (_, args) => { Contrast = args.NewValue; };
            ZoomSlider.ValueChanged += (_, args) => { ZoomFactor = args.NewValue; };
        }

        private void ToggleButtonEarSide_Click(object sender, RoutedEventArgs e)
        {
            // Stamped onto each picture taken afterwards, as 1 for left and 0 otherwise.
            IsLeftEar = ToggleButtonEarSide.Status;
        }

        private void StartStopCamera_Click(object sender, RoutedEventArgs e)
        {
            if (Camera == null || !Camera.IsRunning)
            {
                // ManualStop is cleared only after the start, so the background loop can't start
                // a second camera while this one is being opened.
                StartCamera();
                ManualStop = false;
            }
            else
            {
                ManualStop = true;
                StopCamera();
            }
        }

        private void StartCamera()
        {
            // Devices are enumerated on every call, so a device plugged in later is picked up by
            // the background loop's next pass.
            FilterInfoCollection videoDevices = new(FilterCategory.VideoInputDevice);

            if (videoDevices.Count == 0)
            {
                Console.WriteLine("No video devices found.");
                return;
            }

            string path = string.Empty;
            foreach (FilterInfo videoDevice in videoDevices)
            {
                // The first device whose name and moniker contain the fixed strings is used; only
                // the moniker checks ignore case, because it is upper-cased.
                if (videoDevice.Name.Contains("HP HD Camera") && videoDevice.MonikerString.ToUpper().Contains("VID_1BCF") && videoDevice.MonikerString.ToUpper().Contains("PID_2085"))
                {
                    path = videoDevice.MonikerString;
                    break;
                }
            }

            if (string.IsNullOrEmpty(path))
            {
                Console.WriteLine("Re-VO2 otoscope not found.");
                return;
            }

            Camera = new VideoCaptureDevice(path);
            // The last entry of each capabilities list is used, for both the preview and
            // snapshots.
            Camera.VideoResolution = Camera.VideoCapabilities.Last();
            Camera.NewFrame += Camera_NewFrame;
            Camera.ProvideSnapshots = true;
            Camera.SnapshotResolution = Camera.SnapshotCapabilities.Last();
            Camera.SnapshotFrame += Camera_SnapshotFrame;
            Camera.Start();

            Dispatcher.Invoke(() =>
            {
                StartStopCameraButton.Background = new SolidColorBrush((System.Windows.Media.Color)Application.Current.Resources["ResoscopeStyleBackgroundActiveBrush"]);

                TakePictureButton.IsEnabled = true;
                TakePictureButton.Opacity = 1.0;
            });
        }

        /// <summary>
        /// The snapshot bitmap itself is not kept: the picture saved is the latest processed
        /// preview frame, with brightness, contrast and zoom applied.
        /// </summary>
        private void Camera_SnapshotFrame(object sender, NewFrameEventArgs eventArgs)
        {
            // Raised on the capture thread; the picture is taken on the UI thread, which owns the
            // exam's picture list.
            Dispatcher.InvokeAsync(() => TakePicture_Click(null, null));
        }

        private void Camera_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            // A copy is processed, and the copy and the adjusted frame are disposed when the try
            // block ends.
            try
            {
                using Bitmap frame = (Bitmap)eventArgs.Frame.Clone();

                //adjust brightness and contrast
                using Bitmap adjustedFrame = ApplyBrightnessContrast(frame, (float)Brightness, (float)Contrast);
                // zoomedFrame is not disposed here because it becomes CurrentFrame, and the frame
                // it replaces is disposed instead.
                Bitmap zoomedFrame = Zoom(adjustedFrame, ZoomFactor);

                lock (frameLock)
                {
                    CurrentFrame?.Dispose();
                    CurrentFrame = zoomedFrame;
                }

                // Invoke waits for the UI thread, so the capture thread finishes each frame before
                // taking the next.
                Dispatcher.Invoke(() =>
                {
                    CameraPreview.Source = ConvertBitmapToBitmapImage(zoomedFrame);
                });
            }
            catch
            {
                // ignore frame processing errors to keep acquisition thread alive
            }
        }

        private void StopCamera()
        {
            if (Camera != null && Camera.IsRunning)
            {
                // Handlers are removed first so that no new frame replaces CurrentFrame after it
                // is cleared below; the short wait lets a handler that is already running finish.
                Camera.NewFrame -= Camera_NewFrame;
                Camera.SnapshotFrame -= Camera_SnapshotFrame;
                Thread.Sleep(100);
                // SignalToStop doesn't wait for capture to end; dropping the reference makes the
                // next start create a new device object.
                Camera.SignalToStop();
                Camera = null;
            }
            if (IsRecording)
            {
                IsRecording = false;
            }

            // With CurrentFrame cleared, TakePicture_Click returns early until a new frame
            // arrives.
            lock (frameLock)
            {
                CurrentFrame?.Dispose();
                CurrentFrame = null;
            }

            Dispatcher.Invoke(() =>
            {
                CameraPreview.Source = null;
                StartStopCameraButton.Background = new SolidColorBrush((System.Windows.Media.Color)Application.Current.Resources["ResoscopeStyleBackgroundBrush"]);

                TakePictureButton.IsEnabled = false;
                TakePictureButton.Opacity = 0.3;
            });
        }

        private static Bitmap Zoom(Bitmap input, double zoomFactor)
        {
            // A zoom at or below 1 returns a copy, so the caller can dispose its input either way.
            if (zoomFactor <= 1)
            {
                return (Bitmap)input.Clone();
            }

            int originalWidth = input.Width;
            int originalHeight = input.Height;

            // The centred region of 1/zoomFactor size is cropped and scaled back to full size: at
            // 640x480, zoom 2 crops 320x240 at (160, 120), and zoom 1.5 crops 426x320 at (107,
            // 80).
            int newWidth = (int)(originalWidth / zoomFactor);
            int newHeight = (int)(originalHeight / zoomFactor);
            int startX = (originalWidth - newWidth) / 2;
            int startY = (originalHeight - newHeight) / 2;

            Rectangle cropRect = new(startX, startY, newWidth, newHeight);
            using Bitmap cropped = input.Clone(cropRect, input.PixelFormat);
            Bitmap scaled = new(originalWidth, originalHeight);
            using (DrawingGraphics graphic = DrawingGraphics.FromImage(scaled))
            {
                graphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                graphic.DrawImage(cropped, 0, 0, originalWidth, originalHeight);
            }

            return scaled;
        }

        private static System.Windows.Media.Imaging.BitmapImage ConvertBitmapToBitmapImage(Bitmap bitmap)
        {
            using MemoryStream stream = new();
            // The frame is encoded as BMP into memory for WPF to decode.
            bitmap.Save(stream, ImageFormat.Bmp);
            stream.Position = 0;

            System.Windows.Media.Imaging.BitmapImage output = new();
            output.BeginInit();
            output.StreamSource = stream;
            // OnLoad decodes the image fully during EndInit, so the stream can be disposed on
            // return; Freeze makes the image read-only.
            output.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            output.EndInit();
            output.Freeze();

            return output;
        }

        private static Bitmap ApplyBrightnessContrast(Bitmap image, float brightness, float contrast)
        {
            // Each colour channel, from 0 to 1, becomes channel × contrast + brightness, and alpha
            // is unchanged: with contrast 1.2 and brightness 0.1, a channel of 0.5 becomes 0.7.
            ColorMatrix matrix = new([
                [contrast, 0, 0, 0, 0],
                [0, contrast, 0, 0, 0],
                [0, 0, contrast, 0, 0],
                [0, 0, 0, 1, 0],
                [brightness, brightness, brightness, 0, 1]
            ]);

            using ImageAttributes imageAttributes = new();
            imageAttributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            // The result is a new bitmap of the same size, and the caller owns it.
            Bitmap enhancedImage = new(image.Width, image.Height);
            using (DrawingGraphics graphics = DrawingGraphics.FromImage(enhancedImage))
            {
                graphics.DrawImage(image, new Rectangle(0, 0, enhancedImage.Width, enhancedImage.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
            }
            return enhancedImage;
        }

        private void TakePicture_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentFrame == null)
            {
                return;
            }

            // An existing exam with no pictures takes the time of its new first picture; with no
            // exam at all, null == 0 is false and this step is skipped.
            if (MainWorker.CurrentExam?.ExamsData.Count == 0)
            {
                //update timestamp
                MainWorker.CurrentExam.Timestamp = DateTime.UtcNow;
            }

            if (MainWorker.CurrentExam == null)
            {
                // The exam is created on its first picture; PatientId may still be null here and
                // is set again when saving.
                MainWorker.CurrentExam = new()
                {
                    Guid = Guid.NewGuid().ToString(),
                    PatientId = MainWorker.SelectedPatient?.Guid,
                    Timestamp = DateTime.UtcNow,
                    ExamsData = []
                };
            }

            // Rebinds the thumbnails, since the exam may have just been created.
            Dispatcher.InvokeAsync(() =>
            {
                ThumbnailList.ItemsSource = MainWorker.CurrentExam?.ExamsData;
            });
            using MemoryStream ms = new();
            // The capture thread swaps and disposes CurrentFrame under the same lock.
            lock (frameLock)
            {
                CurrentFrame.Save(ms, ImageFormat.Jpeg);
            }

            string base64String = Convert.ToBase64String(ms.ToArray());

            ExamsData examsData = new()
            {
                Guid = Guid.NewGuid().ToString(),
                IsLeftEar = IsLeftEar ? 1 : 0,
                RawData = base64String,
                Timestamp = DateTime.UtcNow,
            };

            // The list is changed in place, so the thumbnails show the change only after
            // Items.Refresh.
            MainWorker.CurrentExam?.ExamsData.Add(examsData);
            Dispatcher.InvokeAsync(() =>
            {
                ThumbnailList.Items.Refresh();

                SaveExamButton.IsEnabled = CanEnableSaveButton();
                SaveExamButton.Opacity = CanEnableSaveButton() ? 1 : 0.3;
            });
        }

        private void DeleteThumbnail_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                // Each thumbnail's Border carries its ExamsData in Tag, and that item is removed
                // from the exam.
                if (border.Tag is ExamsData examsData)
                {
                    MainWorker.CurrentExam?.ExamsData.Remove(examsData);
                    ThumbnailList.Items.Refresh();
                }
            }

            SaveExamButton.IsEnabled = CanEnableSaveButton();
            SaveExamButton.Opacity = CanEnableSaveButton() ? 1 : 0.3;
        }

        private void ButtonSaveExam_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs a patient and at least one picture, checked in that order, each with
            // its own message.
            if (MainWorker.SelectedPatient == null)
            {
                _ = MessageBox.Show("Please select a patient!", "Resonance Cloud Bridge", MessageBoxButton.OK);
                return;
            }

            // The exam may have been created before a patient was chosen, so the patient is
            // attached now.
            MainWorker.CurrentExam.PatientId = MainWorker.SelectedPatient?.Guid;

            if (MainWorker.CurrentExam.ExamsData.Count == 0)
            {
                _ = MessageBox.Show("There are no pictures to save!", "Resonance Cloud Bridge", MessageBoxButton.OK);
                return;
            }

            using (ResonanceContext context = new())
            {
                context.Exams.Add(MainWorker.CurrentExam);
                context.SaveChanges();
            }

            // A fresh empty exam replaces the saved one, so later pictures start a new exam and
            // the save button turns off.
            MainWorker.CurrentExam = new()
            {
                Guid = Guid.NewGuid().ToString(),
                PatientId = MainWorker.SelectedPatient?.Guid,
                Timestamp = DateTime.UtcNow,
                ExamsData = []
            };
            ThumbnailList.ItemsSource = MainWorker.CurrentExam?.ExamsData;
            ThumbnailList.Items.Refresh();

            SaveExamButton.IsEnabled = CanEnableSaveButton();
            SaveExamButton.Opacity = CanEnableSaveButton() ? 1 : 0.3;

            //reset ear side to default (right)
            ToggleButtonEarSide.Status = IsLeftEar = false;
            ToggleButtonEarSide.Refresh();

            OtoscopyExamSaved?.Invoke(this, EventArgs.Empty);
        }

        public void OnPatientSelectionChanged()
        {
            // Falls back to fixed text when no patient is selected.
            GroupBoxTitle.Text = MainWorker.SelectedPatient?.ToString() ?? "Otoscopy exam";

            SaveExamButton.IsEnabled = CanEnableSaveButton();
            SaveExamButton.Opacity = CanEnableSaveButton() ? 1 : 0.3;
        }

        public static bool CanEnableSaveButton()
        {
            // With no exam, the lifted comparison null > 0 is false, so the button stays off.
            return MainWorker.CurrentExam?.ExamsData.Count > 0 && MainWorker.SelectedPatient != null;
        }
    }
}
