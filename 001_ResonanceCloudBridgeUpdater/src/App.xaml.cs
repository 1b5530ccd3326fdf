using System.Windows;

namespace ResonanceCloudBridgeUpdater;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
