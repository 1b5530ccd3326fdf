using System.Windows;

namespace ResonanceCloudBridge
{
    /// <summary>
    /// The device panel across the top, the patients and the otoscopy side by side below.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void PatientsPanel_PatientSelectionChanged(object? sender, EventArgs e)
        {
            OtoscopyPanel.OnPatientSelectionChanged();
        }

        private void OtoscopyPanel_OtoscopyExamSaved(object? sender, EventArgs e)
        {
            PatientsPanel.OnOtoscopyExamSaved();
        }
    }
}
