/*
 * Drives a one-shot update from a base64 JSON payload passed on the command line. It closes the
 * running app by process id, downloads the installer to a temp folder while showing progress, and
 * checks the file's SHA-256 against the payload. It then runs the installer silently into the
 * target folder, relaunches the app and exits. OnLoaded runs these steps in strict order and
 * announces each through UpdateStep; any exception stops the chain and lands in ShowError. The
 * parsed payload is kept in a field so the error button's handler can still relaunch the app after
 * a failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;

using ResonanceCloudBridgeUpdater.Models;
using ResonanceCloudBridgeUpdater.Services;

namespace ResonanceCloudBridgeUpdater;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Its token is passed only to the download step.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Stays null when parsing fails, because OnLoaded returns before assigning it; OnClose checks
    /// it before relaunching.
    /// </summary>
    private UpdaterPayload? _payload;
    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // A bad payload stops here before anything is touched, and the error offers no launch
        // button since there is no exe path.
        try { _payload = ParsePayload(); }
        catch (Exception ex) { ShowError("Invalid arguments", ex.Message); return; }

        try
        {
            UpdateStep("Closing application", "Requesting shutdown…", true);
            // The app must be gone before the installer replaces its files.
            await EnsureMainAppClosedAsync(_payload.AppPid);

            UpdateStep("Downloading", _payload.InstallerUrl);
            var tempDir = Path.Combine(Path.GetTempPath(), "ResonanceUpdater");
            Directory.CreateDirectory(tempDir);
            // The version in the name keeps installers apart, e.g. ResonanceSetup_2.1.0.exe; a
            // repeat of the same version overwrites the file because the downloader opens it with
            // FileMode.Create.
            var installerPath = Path.Combine(tempDir, $"ResonanceSetup_{_payload.ManifestVersion}.exe");

            // Progress<T> captures the UI synchronization context when it is built here, so
            // reports from the download loop set the bar on the UI thread.
            var progress = new Progress<double>(p => ProgressBarProgress.Value = p);
            await Downloader.DownloadWithProgressAsync(
                new Uri(_payload.InstallerUrl),
                installerPath,
                progress,
                _cts.Token
            );

            UpdateStep("Verifying", "Checking SHA-256…", true);
            var actual = Hashing.Sha256Hex(installerPath);
            // Hashing returns uppercase hex, so the comparison ignores case and accepts a
            // lowercase digest in the payload.
            if (!actual.Equals(_payload.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Checksum mismatch.\nExpected: {_payload.Sha256}\nActual:   {actual}");

            UpdateStep("Installing", "Running setup…", true);
            var setupLog = Path.Combine(_payload.LogDir, $"setup_{_payload.ManifestVersion}.log");
            var exit = await InstallerRunner.RunInnoAsync(installerPath, _payload.TargetDir, setupLog);
            if (exit != 0) throw new InvalidOperationException($"Installer exit code {exit} (see log).");

            UpdateStep("Finalizing", "Verifying installation…", true);
            // Reading version info throws if the app exe is missing after the install, which sends
            // control to the error path instead of relaunching.
            _ = FileVersionInfo.GetVersionInfo(_payload.AppExe).FileVersion!;

            UpdateStep("Relaunching", "", true);
            Relaunch(_payload.AppExe, _payload.AppArgs);

            // Reached only after every step succeeded; a failure leaves the window open showing
            // the error.
            Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            ShowError("Update failed", ex.Message, offerLaunch: true);
        }
    }

    private void UpdateStep(string title, string sub, bool indeterminate = false)
    {
        TextBlockTitleText.Text = "Resonance Updater";
        TextBlockStepText.Text = title;
        TextBlockSubText.Text = sub;
        ProgressBarProgress.IsIndeterminate = indeterminate;
        // Resets the bar so a later determinate step starts from zero.
        if (indeterminate) ProgressBarProgress.Value = 0;
    }

    private void ShowError(string title, string details, bool offerLaunch = false)
    {
        TextBlockStepText.Text = title;
        TextBlockSubText.Text = details;
        ProgressBarProgress.IsIndeterminate = false;
        ProgressBarProgress.Value = 0;
        CloseBtn.Visibility = Visibility.Visible;
        // The Tag tells OnClose to relaunch the app before shutting down.
        if (offerLaunch) { CloseBtn.Content = "Launch app"; CloseBtn.Tag = "launch"; }
        else CloseBtn.Content = "Close";
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        if (Equals(CloseBtn.Tag, "launch") && _payload is not null)
            Relaunch(_payload.AppExe, _payload.AppArgs);
        Application.Current.Shutdown();
    }

    private static UpdaterPayload ParsePayload()
    {
        // Arguments are paired in order, so --payload only matches at an even offset after the exe
        // path; e.g. "--payload abc" yields [--payload, abc], while a trailing lone "--payload"
        // forms a one-item chunk and gives a null value.
        var payloadPair = Environment.GetCommandLineArgs().Skip(1).Chunk(2).FirstOrDefault(ch => ch[0] == "--payload");
        var b64 = payloadPair?.ElementAtOrDefault(1);
        if (string.IsNullOrWhiteSpace(b64))
            throw new ArgumentException("Missing --payload");

        // Malformed base64 throws FormatException, which OnLoaded reports as invalid arguments.
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        // Case-insensitive matching lets the JSON use camelCase keys for the record's PascalCase
        // parameters.
        return JsonSerializer.Deserialize<UpdaterPayload>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        })!;
    }

    private static async Task EnsureMainAppClosedAsync(int pid)
    {
        try
        {
            // Throws if no process has this id, e.g. one that already exited; the outer catch
            // swallows this and any kill failure, so the update goes on.
            var proc = Process.GetProcessById(pid);
            try { proc.CloseMainWindow(); } catch { }
            // Waits 10 s for a graceful close, then kills the whole process tree; both waits run
            // off the UI thread, so the window keeps showing the step.
            if (!await Task.Run(() => proc.WaitForExit(10_000)))
            {
                proc.Kill(entireProcessTree: true);
                await proc.WaitForExitAsync();
            }
        }
        catch { }
        await Task.Delay(300);
    }

    private static void Relaunch(string exe, string? args)
    {
        // Start failures are ignored so the updater can still shut down.
        try { Process.Start(new ProcessStartInfo(exe, args ?? "") { UseShellExecute = true }); }
        catch { }
    }
}
