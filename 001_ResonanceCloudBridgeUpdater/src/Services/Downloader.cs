/*
 * Streams an HTTP download to a file in 8 KB chunks and reports the percent complete when the
 * server sends a length.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ResonanceCloudBridgeUpdater.Services;

internal static class Downloader
{
    public static async Task DownloadWithProgressAsync(Uri url, string destination, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using var http = new HttpClient();
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered whole.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Without a Content-Length, total stays -1 and only a final 100 is reported.
        var total = resp.Content.Headers.ContentLength ?? -1L;
        var canReport = total > 0;

        await using var fs = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);

        var buffer = new byte[1 << 13];
        long read = 0;
        int n;
        while ((n = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            // E.g. 4096 of 16384 bytes reports 25.
            if (canReport) progress.Report(read * 100.0 / total);
        }
        if (!canReport) progress.Report(100);
    }
}
