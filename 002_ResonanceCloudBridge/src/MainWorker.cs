using System.Collections.ObjectModel;
using ResonanceCloudBridge.Entities;

namespace ResonanceCloudBridge
{
    /// <summary>
    /// State shared by the pages and the USB handler. It holds no WPF types, so it runs outside the
    /// app too.
    /// </summary>
    public static class MainWorker
    {
        /// <summary>
        /// True until the app exits; background loops end on it.
        /// </summary>
        public static bool IsAppRunning { get; set; } = true;

        /// <summary>
        /// Sent to the device with every ActualTime command.
        /// </summary>
        public static byte SelectedLanguage { get; set; }

        public static Devices? SelectedDevice { get; set; }
        public static string ResonanceMedicalDeviceSerialNumber { get; set; } = string.Empty;
        public static bool ResonanceMedicalDeviceConnected { get; set; }

        /// <summary>
        /// Messages shown in the device panel; the panel drops each one after about ten seconds.
        /// </summary>
        public static List<(DateTime Time, string Text)> ActivityDisplayMessages { get; } = [];

        public static Patients? SelectedPatient { get; set; }
        public static ObservableCollection<Patients> AllPatients { get; set; } = [];
        public static ObservableCollection<Patients> FilteredPatients { get; set; } = [];
        public static int EmptyPatientsCount { get; set; }

        /// <summary>
        /// The selected patient's exams; null while no patient is selected.
        /// </summary>
        public static ObservableCollection<Exams>? AllPatientExams { get; set; }
        public static bool UploadInProgress { get; set; }
        public static Exams? CurrentExam { get; set; }

        /// <summary>
        /// Base address of the cloud API; the environment variable RESONANCE_CLOUD_URL replaces
        /// the default.
        /// </summary>
        public static string CloudUrl { get; set; } = Environment.GetEnvironmentVariable("RESONANCE_CLOUD_URL") ?? "https://cloud-data.example";

        public static void AddActivityMessage(string text)
        {
            ActivityDisplayMessages.Add((DateTime.Now, text));
        }

        public static void Log(string text)
        {
            Console.WriteLine($"[{DateTime.Now}] {text}");
        }
    }
}
