/*
 * Shows a saved exam's patient as the title and its pictures as thumbnails; Init supplies the exam
 * after construction, and a null exam closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using ResonanceCloudBridge.Entities;

namespace ResonanceCloudBridge.Pages
{
    /// <summary>
    /// Interaction logic for OtoscopyViewer.xaml
    /// </summary>
    public partial class OtoscopyViewer : Window
    {
        private Exams Exam { get; set; }
        public OtoscopyViewer()
        {
            InitializeComponent();
        }

        public void Init(Exams selectedExam)
        {
            Exam = selectedExam;
            if (Exam == null)
            {
                Close();
            }

            TextBlockTitle.Text = Exam?.Patient?.ToString();
            // A null exam binds an empty list, so no thumbnails show.
            ThumbnailList.ItemsSource = Exam?.ExamsData ?? [];
        }
    }
}
