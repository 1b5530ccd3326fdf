/*
 * Tests the updater side: the payload handed over as Base64 JSON, Downloader's file download and
 * progress reports, Hashing's SHA-256 output and InstallerRunner's command line. Downloads come
 * from LoopbackHttpServer, so size, chunking and status can be set per test.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ResonanceCloudBridgeUpdater.Services;

namespace ResonanceCloudBridge.Tests;

public class UpdaterTests
{
    /// <summary>
    /// xUnit builds the class per test, so each test writes into a new folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("resonance-updater-").FullName;

    [Fact]
    public void PayloadFromTheBridgeReadsBackInTheUpdater()
    {
        var sent = new UpdaterPayload("http://127.0.0.1:5080/updates/ResonanceSetup_1.2.0.exe", "AB12", @"C:\Apps\Resonance\ResonanceCloudBridge.exe", "", 4242, @"C:\Apps\Resonance\", @"C:\Data\logs", "1.2.0");

        // As MainWindow.ParsePayload reads it.
        string json = Encoding.UTF8.GetString(Convert.FromBase64String(sent.ToBase64()));
        // Two types: the Models record reads, case-insensitively, the JSON the Services record
        // wrote; the strict match needs equal property sets and values.
        var received = JsonSerializer.Deserialize<ResonanceCloudBridgeUpdater.Models.UpdaterPayload>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        Assert.Equivalent(sent, received, strict: true);
    }

    [Fact]
    public async Task DownloadWithContentLengthArrivesWholeWithRisingProgress()
    {
        // Bytes cycle through 0 to 255, so a missing or reordered block changes the file.
        byte[] installer = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
        using var server = new LoopbackHttpServer(context =>
        {
            context.Response.ContentLength64 = installer.Length;
            context.Response.OutputStream.Write(installer);
        });
        var progress = new ProgressRecorder();
        // The downloads folder does not exist yet, so the download has to create it.
        string destination = Path.Combine(_folder, "downloads", "setup.exe");

        await Downloader.DownloadWithProgressAsync(new Uri(server.Url), destination, progress, CancellationToken.None);

        Assert.Equal(installer, File.ReadAllBytes(destination));
        Assert.True(progress.Values.Count > 1);
        // Equal to its sorted copy means the reports never fall.
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.Equal(100, progress.Values[^1]);
    }

    [Fact]
    public async Task DownloadWithoutContentLengthReportsOnlyTheEnd()
    {
        using var server = new LoopbackHttpServer(context =>
        {
            // Chunked sending leaves out Content-Length, so no share can be computed while
            // reading.
            context.Response.SendChunked = true;
            context.Response.OutputStream.Write(new byte[50_000]);
        });
        var progress = new ProgressRecorder();
        string destination = Path.Combine(_folder, "setup.exe");

        await Downloader.DownloadWithProgressAsync(new Uri(server.Url), destination, progress, CancellationToken.None);

        Assert.Equal(50_000, new FileInfo(destination).Length);
        Assert.Equal(new[] { 100.0 }, progress.Values);
    }

    [Fact]
    public async Task DownloadOfAMissingInstallerThrows()
    {
        using var server = new LoopbackHttpServer(context => context.Response.StatusCode = (int)HttpStatusCode.NotFound);

        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Downloader.DownloadWithProgressAsync(new Uri(server.Url), Path.Combine(_folder, "setup.exe"), new ProgressRecorder(), CancellationToken.None));
    }

    [Fact]
    public void Sha256IsUpperCaseHex()
    {
        string file = Path.Combine(_folder, "abc.txt");
        File.WriteAllText(file, "abc");

        // The digest of the three bytes abc, checking hex case and byte order.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Hashing.Sha256Hex(file));
    }

    [Fact]
    public async Task InstallerRunsSilentlyIntoTheFolderWithALog()
    {
        // A script in place of the installer: it writes its arguments, one a line, and exits 3.
        string installer = Path.Combine(_folder, "ResonanceSetup_1.2.0.exe");
        File.WriteAllText(installer, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\nexit 3\n");
        // Setting a Unix file mode ties this test to a Unix-like host, where the script runs as
        // the installer.
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string log = Path.Combine(_folder, "logs", "setup_1.2.0.log");

        // The quote in the folder name is absent from the expected /DIR, so the runner drops it.
        int exit = await InstallerRunner.RunInnoAsync(installer, Path.Combine(_folder, "Reso\"nance App"), log);

        Assert.Equal(3, exit);
        // The logs folder did not exist before, so the runner creates it.
        Assert.True(Directory.Exists(Path.GetDirectoryName(log)));
        string[] args = File.ReadAllLines(Path.Combine(_folder, "args.txt"));
        Assert.Equal("/SILENT", args[0]);
        Assert.Contains($"/DIR={Path.Combine(_folder, "Resonance App")}", args);
        Assert.Equal($"/LOG={log}", args[^1]);
    }

    /// <summary>
    /// Adds each value at once on the caller's thread, unlike Progress&lt;T&gt;, which posts
    /// through a synchronization context, so the list keeps call order.
    /// </summary>
    private sealed class ProgressRecorder : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }
}
