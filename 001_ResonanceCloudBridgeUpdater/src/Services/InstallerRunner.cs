/*
 * Runs the downloaded installer silently with a target folder and a log path, and returns its exit
 * code once it ends.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ResonanceCloudBridgeUpdater.Services;

internal static class InstallerRunner
{
    public static async Task<int> RunInnoAsync(string installerPath, string targetDir, string logPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

        // Stripping quotes keeps a path from ending the quoted /DIR= or /LOG= value; a null target
        // gives /DIR="".
        var safeTargetDir = targetDir?.Replace("\"", "");
        var safeLogPath = logPath.Replace("\"", "");

        var inno =
            $"/SILENT /NOCANCEL /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /SP- " +
            $"/DIR=\"{safeTargetDir}\" /LOG=\"{safeLogPath}\"";

        var psi = new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = inno,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.Start();
        // Waits for the installer to exit without blocking the caller's thread; the caller treats
        // any nonzero code as failure.
        await p.WaitForExitAsync();
        return p.ExitCode;
    }
}
