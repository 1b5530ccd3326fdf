using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ResonanceCloudBridge.Handlers;
using ResonanceCloudBridge.Objects;

namespace ResonanceCloudBridge.Tests;

/// <summary>
/// The test plays the device on a loopback listener named by RESONANCE_USB_STUB and drives a real
/// UsbDeviceHandler, as ResonanceDeviceControl starts it. Each transfer travels as a 4-byte
/// big-endian length and its bytes, as stubs/WinUSBNet sends it.
/// </summary>
public class DeviceLinkTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private readonly ConcurrentQueue<object> _received = new();
    private readonly ConcurrentQueue<string> _errors = new();

    [Fact]
    public async Task DeviceIsIdentifiedAnsweredAndClocked()
    {
        TestStore.UseTemporaryDatabase();
        MainWorker.SelectedDevice = null;
        MainWorker.SelectedLanguage = 7;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("RESONANCE_USB_STUB", $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

        using var handler = new UsbDeviceHandler();
        var connected = new TaskCompletionSource<string>();
        handler.DeviceConnected += (_, name) => connected.TrySetResult(name);
        handler.DeviceDataReceived += (_, data) => _received.Enqueue(data);
        handler.DeviceErrorOccurred += (_, error) => _errors.Enqueue(error);
        _ = handler.StartMonitoringAsync();

        using var device = await listener.AcceptTcpClientAsync().WaitAsync(Wait);
        var stream = device.GetStream();
        await connected.Task.WaitAsync(Wait);

        // Identification: the serial becomes the selected device, kept in the store.
        await SendIdentificationAsync(stream, "RS15-0042");
        Assert.Equal("RS15-0042", MainWorker.ResonanceMedicalDeviceSerialNumber);
        Assert.Equal("RS15-0042", handler.SerialNumber);
        Entities.Devices first = Assert.Single(new ResonanceContext().Devices.ToList());
        Assert.Equal("RS15-0042", first.SerialNumber);
        Assert.False(string.IsNullOrEmpty(first.Guid));
        Assert.Equal(first.Guid, MainWorker.SelectedDevice?.Guid);

        // A second identification of the same serial keeps the row and moves LastConnection.
        await Task.Delay(20);
        await SendIdentificationAsync(stream, "RS15-0042");
        Entities.Devices second = Assert.Single(new ResonanceContext().Devices.ToList());
        Assert.Equal(first.Guid, second.Guid);
        Assert.True(second.LastConnection > first.LastConnection);

        // A ping is answered with its expected response type and guid, and not raised as data.
        await SendAsync(stream, RequestFrame(new ResonanceJsonRequest { RequestType = "ping", Guid = "ping-1", ExpectedResponseType = "pong" }));
        var reply = (ResonanceJsonResponse)await ReadFrameAsync(stream, f => f is ResonanceJsonResponse);
        Assert.Equal(("pong", "ping", "ping-1"), (reply.ResponseType, reply.OriginalRequest, reply.OriginalRequestGUID));
        Assert.DoesNotContain(_received, d => d is ResonanceJsonRequest);

        // A request above 0xFFFF bytes (3 length bytes) arrives as one transfer and is answered.
        await SendAsync(stream, RequestFrame(new ResonanceJsonRequest { RequestType = "ping", Guid = "ping-2", ExpectedResponseType = "pong", Body = new string('x', 200_000) }));
        reply = (ResonanceJsonResponse)await ReadFrameAsync(stream, f => f is ResonanceJsonResponse);
        Assert.Equal("ping-2", reply.OriginalRequestGUID);

        // A request of an unknown type is reported as an error.
        await SendAsync(stream, RequestFrame(new ResonanceJsonRequest { RequestType = "reboot", Guid = "r-1" }));
        await Until(() => _errors.Contains("Unknown request type: reboot"));

        // ActualTime carries the selected language.
        var time = (ResonanceCommandPacket)await ReadFrameAsync(stream, f => f is ResonanceCommandPacket p && p.ID == (byte)ResonanceCommandType.ActualTime);
        Assert.Equal(new byte[] { 7 }, time.Payload);
    }

    private async Task SendIdentificationAsync(NetworkStream stream, string serial)
    {
        int before = _received.Count;
        byte[] payload = new byte[16];
        Encoding.UTF8.GetBytes(serial).CopyTo(payload, 0);
        await SendAsync(stream, ResonanceProtocolHandler.EncodeCommand(new ResonanceCommandPacket { ID = (byte)ResonanceCommandType.Identification, Payload = payload }));
        // The data is raised after the device is saved.
        await Until(() => _received.Count > before);
    }

    private static async Task SendAsync(NetworkStream stream, byte[] transfer)
    {
        byte[] length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, transfer.Length);
        await stream.WriteAsync((byte[])[.. length, .. transfer]);
    }

    /// <summary>
    /// A request frame: STK, ID 0x61, 2 length bytes (3 above 0xFFFF), the JSON plus a trailing
    /// zero, its XOR and ETK.
    /// </summary>
    private static byte[] RequestFrame(ResonanceJsonRequest request)
    {
        byte[] payload = [.. JsonSerializer.SerializeToUtf8Bytes(request), 0];
        int n = payload.Length;
        byte[] length = n > 0xFFFF ? [(byte)(n >> 16), (byte)(n >> 8), (byte)n] : [(byte)(n >> 8), (byte)n];
        return [0x4B, 0x61, .. length, .. payload, ResonanceProtocolHandler.CalculateCRC(payload, 0, n), 0x6B];
    }

    /// <summary>
    /// Reads the bridge's transfers, one frame each, until one matches.
    /// </summary>
    private static async Task<object> ReadFrameAsync(NetworkStream stream, Func<object, bool> match)
    {
        using var timeout = new CancellationTokenSource(Wait);
        while (true)
        {
            byte[] length = new byte[4];
            await stream.ReadExactlyAsync(length, timeout.Token);
            byte[] transfer = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
            await stream.ReadExactlyAsync(transfer, timeout.Token);
            object frame = ResonanceProtocolHandler.Decode(transfer);
            if (match(frame))
            {
                return frame;
            }
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }
}
