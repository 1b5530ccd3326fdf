using System.Windows.Controls;

namespace ResonanceCloudBridge.Pages
{
    /// <summary>
    /// Interaction logic for DeviceNotConnected.xaml
    /// </summary>
    public partial class DeviceNotConnected : UserControl
    {
        /// <summary>
        /// Empty placeholder page; it has no behaviour beyond loading its markup.
        /// </summary>
        public DeviceNotConnected()
        {
            InitializeComponent();
        }
    }
}
