using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Windows;
using ResonanceCloudBridge.Objects;
using ResonanceCloudBridge.Pages;

namespace ResonanceCloudBridge
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The app's data folder, where the store is.
        /// </summary>
        private static string DataFolder => Path.GetDirectoryName(ResonanceContext.DatabasePath)!;

        /// <summary>
        /// Holds the version that was answered with Don't ask again.
        /// </summary>
        private static string DontAskAgainFile => Path.Combine(DataFolder, "update-dont-ask.txt");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            using (ResonanceContext context = new())
            {
                context.Database.EnsureCreated();
            }

            MainWindow = new MainWindow();
            MainWindow.Show();

            _ = CheckUpdateAsync();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The camera loop in OtoscopyControl ends on this.
            MainWorker.IsAppRunning = false;
            base.OnExit(e);
        }

        /// <summary>
        /// Offers the cloud's update when it is newer than this build, and on Update now starts the
        /// updater from the app's folder, which closes this process itself. A failed check is only
        /// logged.
        /// </summary>
        public async Task CheckUpdateAsync()
        {
            try
            {
                using HttpClient client = new();
                UpdateManifest? manifest = await client.GetFromJsonAsync<UpdateManifest>($"{MainWorker.CloudUrl}/api/UpdateManifest");
                Version current = Assembly.GetExecutingAssembly().GetName().Version!;

                if (manifest is null || manifest.Version <= current)
                {
                    return;
                }

                string latest = manifest.Version.ToString();
                if (File.Exists(DontAskAgainFile) && File.ReadAllText(DontAskAgainFile).Trim() == latest)
                {
                    return;
                }

                UpdatePrompt prompt = new(current.ToString(), latest) { Owner = MainWindow };
                prompt.ShowDialog();

                if (prompt.Result == UpdatePromptResult.DontAskAgain)
                {
                    File.WriteAllText(DontAskAgainFile, latest);
                }
                if (prompt.Result != UpdatePromptResult.UpdateNow)
                {
                    return;
                }

                string appFolder = AppContext.BaseDirectory;
                UpdaterPayload payload = new(
                    manifest.InstallerUrl.ToString(),
                    manifest.Sha256,
                    Environment.ProcessPath!,
                    string.Empty,
                    Environment.ProcessId,
                    appFolder,
                    Path.Combine(DataFolder, "logs"),
                    latest);

                Process.Start(new ProcessStartInfo(Path.Combine(appFolder, "ResonanceCloudBridgeUpdater.exe"), $"--payload {payload.ToBase64()}")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MainWorker.Log($"Update check failed: {ex.Message}");
            }
        }
    }
}
