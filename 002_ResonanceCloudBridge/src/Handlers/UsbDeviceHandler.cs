/*
 * Finds a USB device by interface GUID through WinUSBNet, opens its first in and out pipes, and
 * runs two loops over the shared connection fields. MonitorDeviceAsync sends an ActualTime command
 * with the selected language every second while a device is connected. ReadDataAsync reads and
 * decodes incoming packets, stores the serial number from an Identification packet in the database
 * and MainWorker, raises DeviceDataReceived and answers ping requests through HandleRequest. On
 * Windows, WMI watchers re-run the connect and disconnect checks when USB devices come and go.
 * StartMonitoringAsync must run first, because both loops stop at once while cts is null, and
 * Dispose cancels them.
 */
using MadWizard.WinUSBNet;
using ResonanceCloudBridge.Entities;
using ResonanceCloudBridge.Objects;
using System;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace ResonanceCloudBridge.Handlers
{
    public class UsbDeviceHandler : IDisposable {
        /// <summary>
        /// Interface GUID handed to USBDevice.GetDevices, so only devices exposing this interface
        /// are listed on insert and remove.
        /// </summary>
        private readonly string _deviceGuid = "{CF6C4074-E7E9-4E0A-B965-0D7D7F2E7DD4}";
        // set when an identification packet is received
        public string SerialNumber = string.Empty;
        /// <summary>
        /// Together with the two pipes, null means not connected; ConnectToDevice and
        /// DisconnectDevice always set or clear all three together.
        /// </summary>
        private USBDevice? _currentDevice;
        private USBPipe? _inPipe;
        private USBPipe? _outPipe;
        /// <summary>
        /// Result of the latest enumeration, refreshed by both the insert and the remove handler.
        /// </summary>
        private USBDeviceInfo[] UsbDevices = Array.Empty<USBDeviceInfo>();
        /// <summary>
        /// Created by StartMonitoringAsync; while it is null, the loop conditions compare null with
        /// false and end immediately.
        /// </summary>
        private CancellationTokenSource? cts;
        private ManagementEventWatcher? _insertWatcher;
        private ManagementEventWatcher? _removeWatcher;
        private bool _disposed = false;


        #region Public Events

        /// <summary>
        /// Events are raised on whichever thread detects the change, which can be a WMI callback or
        /// a thread-pool task, not the caller's thread.
        /// </summary>
        public event EventHandler<string>? DeviceConnected;
        public event EventHandler<string>? DeviceDisconnected;
        public event EventHandler<object>? DeviceDataSent;
        public event EventHandler<object>? DeviceDataReceived;
        public event EventHandler<string>? DeviceErrorOccurred;

        #endregion

        #region Public Methods

        /// <summary>
        /// A device without both an in and an out pipe is never kept, so this is true only after a
        /// complete ConnectToDevice.
        /// </summary>
        public bool IsConnected => _currentDevice != null && _inPipe != null && _outPipe != null;

        public Task StartMonitoringAsync() {
            cts = new CancellationTokenSource();

            // Only Windows has hot-plug watchers; on other platforms the initial check below is
            // the only connection attempt.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                SetupUsbWatchersWindows();  // Enables plug-and-play detection (Windows-only)
            } else {
                SetupUsbWatchersCrossPlatform();
            }

            // Called with null event args; the handler is async void and waits 500 ms before
            // enumerating, so the clock loop below starts before any device is connected and sends
            // nothing until then.
            OnUsbDeviceInserted(this, null); //Check if device is already connected
            // The returned task completes only when the app stops running or cts is cancelled.
            return MonitorDeviceAsync();
        }

        /// <summary>
        /// Both queries poll WMI every two seconds for any USB controller-device association, so
        /// any USB device triggers them; the handlers filter by the interface GUID.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private void SetupUsbWatchersWindows() {
            try {
                // Watch for USB device insertion
                var insertQuery = new WqlEventQuery(
                    "SELECT * FROM __InstanceCreationEvent " +
                    "WITHIN 2 " +
                    "WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
                
                _insertWatcher = new ManagementEventWatcher(insertQuery);
                _insertWatcher.EventArrived += OnUsbDeviceInserted;
                _insertWatcher.Start();

                // Watch for USB device removal
                var removeQuery = new WqlEventQuery(
                    "SELECT * FROM __InstanceDeletionEvent " +
                    "WITHIN 2 " +
                    "WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
                
                _removeWatcher = new ManagementEventWatcher(removeQuery);
                _removeWatcher.EventArrived += OnUsbDeviceRemoved;
                _removeWatcher.Start();

            } catch (Exception ex) {
                // Failures are reported rather than thrown, leaving the handler usable without
                // hot-plug detection.
                DeviceErrorOccurred?.Invoke(this, $"Error initializing USB watchers: {ex.Message}");
            }
        }

        /// <summary>
        /// Reports the lack of hot-plug support as an error event and does nothing else.
        /// </summary>
        [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
        private void SetupUsbWatchersCrossPlatform()
        {
            DeviceErrorOccurred?.Invoke(this, $"Error initializing USB watchers: Unsupported OS");
            // Cross-platform monitoring would require platform-specific implementations
        }

        /// <summary>
        /// As async void, exceptions cannot reach the caller, so everything is caught here and
        /// raised as DeviceErrorOccurred.
        /// </summary>
        private async void OnUsbDeviceInserted(object sender, EventArrivedEventArgs e) {
            try {
                // Wait a moment for device to be fully available
                await Task.Delay(500);
                UsbDevices = USBDevice.GetDevices(_deviceGuid);
                foreach (USBDeviceInfo device in UsbDevices)
                {
                
                    // Only the first device that connects is kept; if ConnectToDevice fails,
                    // _currentDevice stays null and the next listed device is tried.
                    if(_currentDevice is null)
                        ConnectToDevice(device);
                }
                
            } catch (Exception ex) {
                DeviceErrorOccurred?.Invoke(this, $"Error handling device insertion: {ex.Message}");
            }
        }

        /// <summary>
        /// Any USB removal lands here, so the connection is dropped only when no device with the
        /// interface GUID remains.
        /// </summary>
        private void OnUsbDeviceRemoved(object sender, EventArrivedEventArgs e) {
            try {
                UsbDevices = USBDevice.GetDevices(_deviceGuid);
                
                if (UsbDevices.Length == 0) {
                    DisconnectDevice();
                }
                // Device still present, no action needed
            } catch (Exception ex) {
                DeviceErrorOccurred?.Invoke(this, $"Error handling device removal: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true when a device with both pipes is open and its read loop is started; on any
        /// failure all connection fields are left null.
        /// </summary>
        private bool ConnectToDevice(USBDeviceInfo device) {
            try
            {
                // Disconnect from existing device first
                if (_currentDevice is not null)
                {
                    DisconnectDevice();
                }

                // Create new USB device connection
                _currentDevice = new USBDevice(device);

                // Find input and output pipes
                _inPipe = _currentDevice.Pipes.FirstOrDefault(p => p.IsIn);
                // The first pipe of each direction is taken; other pipes on the device are
                // ignored.
                _outPipe = _currentDevice.Pipes.FirstOrDefault(p => p.IsOut);

                if (_inPipe == null || _outPipe == null)
                {
                    DeviceErrorOccurred?.Invoke(this, "Required pipes not found on device");
                    _currentDevice.Dispose();
                    _currentDevice = null;
                    return false;
                }

                // Configure pipe policies
                _inPipe.Policy.PipeTransferTimeout = 1000;  // 1 second timeout for reads
                // The one-second read timeout makes an idle Read end with an error that
                // ReadDataAsync skips, so the loop can re-check its exit conditions.
                _inPipe.Policy.AutoClearStall = true;
                _outPipe.Policy.PipeTransferTimeout = 1000; // 1 second timeout for writes
                // WinUSB then sends a zero-length packet after a write whose length is a multiple
                // of the maximum packet size, so the device can see where the write ends.
                _outPipe.Policy.ShortPacketTerminate = true;
                _outPipe.Policy.AutoClearStall = true;
                

                // The name comes from the first interface's device descriptor.
                DeviceConnected?.Invoke(this, _currentDevice.Interfaces[0].Device.Descriptor.FullName);

                // Start reading data in background
                _ = Task.Run(() => ReadDataAsync(), cts?.Token ?? CancellationToken.None);

                // The token only prevents the read task from starting if it is already cancelled;
                // the loop itself checks cts on each pass.
                return true;
            }
            catch (Exception ex)
            {
                DeviceErrorOccurred?.Invoke(this, $"Error connecting to device: {ex.Message}");
                
                // Clean up on error
                if (_currentDevice is not null)
                {
                    _currentDevice.Dispose();
                    _currentDevice = null;
                }
                
                // Pipes are cleared here too because the failure may come after they were
                // assigned.
                _inPipe = null;
                _outPipe = null;
                return false;
            }
        }

        /// <summary>
        /// Does nothing when no device is open, so repeated removals or Dispose after a disconnect
        /// raise no second event.
        /// </summary>
        private void DisconnectDevice()
        {
            if (_currentDevice is not null)
            {
                // The name is read before Dispose so the event can report it afterwards, with a
                // fixed fallback when any part is null.
                var deviceName = _currentDevice.Interfaces[0]?.Device?.Descriptor?.FullName;
                try
                {
                    _currentDevice.Dispose();
                }
                catch (Exception ex)
                {
                    DeviceErrorOccurred?.Invoke(this, $"Error during device cleanup: {ex.Message}");
                }

                // Fields are cleared even if Dispose threw, which makes IsConnected false and ends
                // the read loop through its pipe comparison.
                _currentDevice = null;
                _inPipe = null;
                _outPipe = null;
                
                DeviceDisconnected?.Invoke(this, deviceName ?? "Resonance Medical Device");
            }
        }

        /// <summary>
        /// Acts as the clock sender: once a second while connected, it sends an ActualTime command
        /// whose one-byte payload is MainWorker.SelectedLanguage.
        /// </summary>
        private async Task MonitorDeviceAsync() {
            // The loop also ends when MainWorker.IsAppRunning turns false, independently of cts.
            while (MainWorker.IsAppRunning && cts?.Token.IsCancellationRequested == false) {
                try {
                    if (_currentDevice is not null) {
                        var commandActualTime = new ResonanceCommandPacket() {
                            ID = (byte)ResonanceCommandType.ActualTime,
                            Payload = new byte[] { MainWorker.SelectedLanguage }
                        };
                        var commandActualTimeBytes = ResonanceProtocolHandler.EncodeCommand(commandActualTime);
                        await SendDataAsync(commandActualTimeBytes);
                    }
                    // Cancelling cts interrupts this wait with OperationCanceledException, which
                    // ends the loop.
                    await Task.Delay(1000, cts?.Token ?? CancellationToken.None);

                } catch (OperationCanceledException) {
                    break;
                } catch (Exception ex) {
                    DeviceErrorOccurred?.Invoke(this, $"Error during monitoring: {ex.Message}");
                    // After any other error, the loop waits half a second before the next attempt
                    // instead of the usual second.
                    await Task.Delay(500, cts?.Token ?? CancellationToken.None);
                }
            }
        }

        /// <summary>
        /// Reads until cts is cancelled or the pipe it started with is replaced or cleared,
        /// handling each read as one decoded packet.
        /// </summary>
        private async Task ReadDataAsync() {
            // A 2,097,152-byte buffer (1024 × 2048) is reused for every read; each result is
            // copied out before decoding.
            byte[] buffer = new byte[1024 * 2048];
            // A reconnect starts a new loop for the new pipe, so this one ends once its own pipe
            // is gone.
            USBPipe? inPipe = _inPipe;

            while (cts?.Token.IsCancellationRequested == false && inPipe is not null && _inPipe == inPipe)
            {
                try
                {

                    // Wrap blocking Read() in Task.Run()
                    int bytesRead = await Task.Run(() => inPipe.Read(buffer), cts?.Token ?? CancellationToken.None);

                    // A zero-length read raises no event and leads straight to the short delay.
                    if (bytesRead > 0)
                    {
                        // Copying to an exact-size array means the decoder sees only this read,
                        // e.g. a 37-byte read gives a 37-byte array.
                        byte[] actualData = new byte[bytesRead];
                        Array.Copy(buffer, actualData, bytesRead);

                        var decodedData = ResonanceProtocolHandler.Decode(actualData);

                        // Ping requests are kept out of DeviceDataReceived but are still answered
                        // by HandleRequest below.
                        bool displayData = true;
                        if (decodedData is ResonanceJsonRequest request)
                        {
                            if (request.RequestType == "ping")
                                displayData = false;
                        }
                        else if (decodedData is ResonanceCommandPacket packet)
                        {
                            // An Identification packet is accepted only when the whole read is at
                            // most 50 bytes.
                            if (actualData.Length <= 50 && packet.ID == (byte)ResonanceCommandType.Identification)
                            {
                                // The payload is read as UTF-8 text with NUL characters trimmed
                                // from both ends.
                                var serialNumber = Encoding.UTF8.GetString(packet.Payload).Trim('\0');
                                if(!string.IsNullOrEmpty(serialNumber))
                                {
                                    SerialNumber = serialNumber;
                                    // Saving here updates MainWorker's selected device and serial
                                    // number and writes the device row.
                                    SaveDevice(SerialNumber);
                                }
                                else
                                {
                                    Console.WriteLine("Device has replied with Identification packet but there is no serial number inside!");
                                }
                            }
                        }

                         
                        if(displayData)
                            DeviceDataReceived?.Invoke(this, decodedData);


                        // Every decoded packet goes to HandleRequest, which acts only on JSON
                        // requests.
                        await HandleRequest(decodedData);
                    }
                    // If bytesRead == 0, no data available - continue loop

                    // Add small delay to prevent overwhelming the consumer
                    await Task.Delay(1, cts?.Token ?? CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // Error 121 is raised when a read times out, and with the one-second pipe
                    // timeout that happens whenever the device is idle. It is skipped silently;
                    // every other error is reported.
                    if (ex?.InnerException?.InnerException is Win32Exception w32ex)
                    {
                        // Handle timeout or transient errors
                        if ( w32ex.NativeErrorCode == 121)
                            continue;
                    }
                    // Other errors are reported and the loop continues with the next read.
                    DeviceErrorOccurred?.Invoke(this, $"Error reading data: {ex?.Message}");
                }
            }
        }

        /// <summary>
        /// Returns true only when the whole buffer was written; it reports failures through
        /// DeviceErrorOccurred and returns false instead of throwing.
        /// </summary>
        public async Task<bool> SendDataAsync(byte[] data) {
            if (_outPipe == null || _currentDevice == null) {
                DeviceErrorOccurred?.Invoke(this, "Device not connected or output pipe not available");
                return false;
            }

            try {
                // The blocking pipe write runs on the thread pool so the caller is not blocked for
                // up to the one-second write timeout.
                return await Task.Run(() => {
                    int totalBytesWritten = 0;

                    try {
                        _outPipe.Write(data);
                        totalBytesWritten = data.Length;
                        // The sent bytes are decoded again so DeviceDataSent subscribers get the
                        // same decoded form as DeviceDataReceived.
                        var decodedData = ResonanceProtocolHandler.Decode(data);
                        DeviceDataSent?.Invoke(this, decodedData);
                        return true;

                    } catch (Exception ex) {
                        DeviceErrorOccurred?.Invoke(this, $"Partial write: {totalBytesWritten}/{data.Length} bytes. {ex.Message}");

                        return false;
                    }
                });
            } catch (Exception ex) {
                // Catches failures outside the inner handler, such as errors in running the task.
                DeviceErrorOccurred?.Invoke(this, $"Error sending data: {ex.Message}");
                return false;
            }

        }

        /// <summary>
        /// Only the WMI watchers are stopped; the loops and the device connection stay as they are
        /// until Dispose.
        /// </summary>
        public void StopMonitoring() {
            try
            {
                _insertWatcher?.Stop();
                _removeWatcher?.Stop();
            }
            catch (Exception ex)
            {
                DeviceErrorOccurred?.Invoke(this, $"Error stopping watchers: {ex.Message}");
            }
        }

        /// <summary>
        /// Ping is the only request answered; any other JSON request type is reported as an error,
        /// and non-JSON data is ignored.
        /// </summary>
        public async Task HandleRequest(Object data)
        {
            var jsonResponse = new ResonanceJsonResponse();
            bool sendResponse = false;
            //Handle known Requests
            var receivedJson = data as ResonanceJsonRequest;
            if (receivedJson is not null)
            {
                //ping
                if (receivedJson.RequestType == "ping") {
                    // The reply echoes the request's expected response type, type name and GUID so
                    // the device can match it to the request.
                    jsonResponse.ResponseType = receivedJson.ExpectedResponseType;
                    jsonResponse.OriginalRequest = receivedJson.RequestType;
                    jsonResponse.OriginalRequestGUID = receivedJson.Guid;

                    sendResponse = true;
                }

                else
                    DeviceErrorOccurred?.Invoke(this, "Unknown request type: " + receivedJson.RequestType);

                //send reply
                if (sendResponse)
                {
                    var encodedBasicResponse = ResonanceProtocolHandler.EncodeJson(jsonResponse);
                    await SendDataAsync(encodedBasicResponse);
                }
            }
        }

        /// <summary>
        /// Loads the most recently connected device row with this serial number, creates one if
        /// none exists, stamps LastConnection in UTC and saves it.
        /// </summary>
        private static void SaveDevice(string serialNumber)
        {
            using (var ctx = new ResonanceContext()) {
                // The lookup context is disposed right after the query, so the entity is later
                // attached to a second context through Update.
                MainWorker.SelectedDevice = ctx.Devices.OrderByDescending(x => x.LastConnection).FirstOrDefault(x => x.SerialNumber == serialNumber);
            }
            if(MainWorker.SelectedDevice is null) {
                MainWorker.SelectedDevice = new Devices() {
                    SerialNumber = serialNumber,
                    LastConnection = DateTime.UtcNow,
                    CloudRequestSettings = null
                };
            }
            else {
                MainWorker.SelectedDevice.LastConnection = DateTime.UtcNow;
            }

            // The serial number is published to MainWorker before the save, so it is set even if
            // SaveChanges throws.
            MainWorker.ResonanceMedicalDeviceSerialNumber = serialNumber;

            //save device to the table
            using var ctxSave = new ResonanceContext();
            ctxSave.Devices.Update(MainWorker.SelectedDevice);
            ctxSave.SaveChanges();
        }

        /// <summary>
        /// Dispose stops and releases the WMI watchers, cancels the read and clock loops and
        /// disconnects the device.
        /// </summary>
        public void Dispose()
        {
            // The flag makes later Dispose calls do nothing.
            if (!_disposed)
            {
                // Cancelling first lets the clock and read loops see cancellation before the
                // device and pipes are released.
                cts?.Cancel();
                DisconnectDevice();
                // Watchers are stopped before they are disposed below.
                StopMonitoring();
                _insertWatcher?.Dispose();
                _removeWatcher?.Dispose();
                _disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
