/*
 * Bridges a USB-connected device and the cloud service: it creates a UsbDeviceHandler, subscribes
 * to its connect, disconnect, sent, received and error events, and starts monitoring. JSON
 * requests that arrive from the device are dispatched by request type to ResonanceCloudHandler.
 * Each cloud result or failure is encoded with ResonanceProtocolHandler and written back over USB
 * through SendDataAsync. Connection state and short-lived activity messages live in static
 * MainWorker members, which the event handlers write and a one-second DispatcherTimer copies into
 * the on-screen text. Unloading the control stops the timer and disposes the handler.
 */
using ResonanceCloudBridge.Handlers;
using ResonanceCloudBridge.Objects;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ResonanceCloudBridge.Pages
{
    public partial class ResonanceDeviceControl : UserControl
    {
        /// <summary>
        /// Polls the shared MainWorker state once per second; it is started in the constructor and
        /// stopped only in UserControl_Unloaded.
        /// </summary>
        private readonly DispatcherTimer _activityTimer;

        /// <summary>
        /// Null until InitUsbDevice assigns it, which is why SendDataAsync and the connect handler
        /// check for null.
        /// </summary>
        private UsbDeviceHandler? ResonanceMedicalDevice;

        /// <summary>
        /// Raised after the fixed command packet has been handed to the USB handler on each
        /// connect, so subscribers run after that write has started.
        /// </summary>
        public EventHandler? DeviceConnected;

        public ResonanceDeviceControl()
        {
            InitializeComponent();

            _activityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _activityTimer.Tick += ActivityTimer_Tick;
            _activityTimer.Start();

            InitUsbDevice();
        }

        private void ActivityTimer_Tick(object? sender, EventArgs e)
        {
            // The screen only mirrors MainWorker, so the text lags the real connection state by at
            // most one tick.
            DeviceSerialNumberText.Text = MainWorker.ResonanceMedicalDeviceSerialNumber;
            DeviceConnectionStatusText.Text = MainWorker.ResonanceMedicalDeviceConnected ? "Connected" : "Not connected";
            DeviceConnectionStatusText.Foreground = MainWorker.ResonanceMedicalDeviceConnected ? Brushes.DarkGreen : Brushes.DarkRed;

            // With no messages, the text is cleared and pruning is skipped.
            if (MainWorker.ActivityDisplayMessages.Count == 0)
            {
                DeviceCurrentActivityText.Text = "";
                return;
            }

            // Drops messages older than 10 seconds: at a tick, a message aged 10.5 s is removed
            // and one aged 9 s stays; if all are removed, the join below yields an empty text.
            MainWorker.ActivityDisplayMessages.RemoveAll(m => (DateTime.Now - m.Time).TotalSeconds > 10);
            var texts = MainWorker.ActivityDisplayMessages.Select(m => m.Text);
            DeviceCurrentActivityText.Text = string.Join("\n", texts);
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current is App app)
            {
                // The call is not awaited, so the click handler returns at once; nothing happens
                // if the current application is not of type App.
                app.CheckUpdateAsync();
            }
        }

        public void InitUsbDevice()
        {
            ResonanceMedicalDevice = new UsbDeviceHandler();

            // On connect, the shared flag is set first, then a fixed command packet is encoded and
            // sent, then DeviceConnected is raised without waiting for the write to finish.
            ResonanceMedicalDevice.DeviceConnected += (s, e) =>
            {
                MainWorker.ResonanceMedicalDeviceConnected = true;
                ResonanceCommandPacket packet = new ResonanceCommandPacket() { ID = 0x43, Payload = new byte[] { 0x16, 0x04, 0x01 } };
                byte[] data = ResonanceProtocolHandler.EncodeCommand(packet);
                ResonanceMedicalDevice?.SendDataAsync(data);
                DeviceConnected?.Invoke(this, EventArgs.Empty);
            };

            ResonanceMedicalDevice.DeviceDisconnected += (s, e) =>
            {
                // Disconnect only clears the shared flag; the handler is kept, so a later
                // DeviceConnected raised by the same handler repeats the connect sequence.
                MainWorker.ResonanceMedicalDeviceConnected = false;
            };

            ResonanceMedicalDevice.DeviceDataSent += (s, e) =>
            {
                // Outgoing items are sorted by type exactly like incoming ones, and every item,
                // whatever its type, is logged after the switch.
                switch (e)
                {
                    case ResonanceCommandPacket pkt:
                        HandleResonanceCommandPacket(pkt, "Sent command");
                        break;
                    case ResonanceJsonRequest req:
                        HandleResonanceJsonRequest(req, "Sent json request");
                        break;
                    case ResonanceJsonResponse res:
                        HandleResonanceJsonResponse(res, "Sent json response");
                        break;
                    default:
                        break;
                }

                MainWorker.Log($"→ INVIATO: {SerializeData(e)}");
            };

            ResonanceMedicalDevice.DeviceDataReceived += (s, e) =>
            {
                switch (e)
                {
                    case ResonanceCommandPacket pkt:
                        HandleResonanceCommandPacket(pkt, "Received command");
                        break;
                    case ResonanceJsonRequest req:
                        // HandleResonanceJsonRequest is async void, so control returns here at its
                        // first await and the log line below is written before the cloud call and
                        // the reply to the device complete.
                        HandleResonanceJsonRequest(req, "Received json request");
                        break;
                    case ResonanceJsonResponse res:
                        HandleResonanceJsonResponse(res, "Received json response");
                        break;
                    default:
                        break;
                }

                MainWorker.Log($"← RICEVUTO: {SerializeData(e)}");
            };

            ResonanceMedicalDevice.DeviceErrorOccurred += (s, e) =>
            {
                MainWorker.Log($"⚠ ERRORE: {e}");
            };

            _ = ResonanceMedicalDevice.StartMonitoringAsync();
        }

        /// <summary>
        /// Byte arrays become one uppercase hex string, e.g. { 0x0A, 0xFF } gives "0AFF"; any other
        /// object becomes indented JSON, prefixed with a newline so it starts on its own log line.
        /// </summary>
        private static string SerializeData(object data)
        {
            if (data is byte[] byteData)
            {
                return Convert.ToHexString(byteData);
            }
            else
            {
                return $"\n{JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true })}";
            }
        }

        /// <summary>
        /// Returns the handler's result when one exists; otherwise it logs and returns false
        /// without attempting to send.
        /// </summary>
        public async Task<bool> SendDataAsync(byte[] data)
        {
            if (ResonanceMedicalDevice != null)
            {
                return await ResonanceMedicalDevice.SendDataAsync(data);
            }
            else
            {
                MainWorker.Log($"ERRORE: USB non disponibile");
                return false;
            }
        }

        /// <summary>
        /// This is async void because it runs from an event, so the cloud calls and the JSON parsing
        /// of their bodies are inside the try blocks. Every failure inside a try sends a reply of
        /// type "error" carrying the request GUID, so the device can match it.
        /// </summary>
        private async void HandleResonanceJsonRequest(ResonanceJsonRequest request, string direction)
        {
            // Declared outside the try blocks so each catch can read the HTTP status: if the
            // request itself threw, httpResponse is null and the error reply carries "Unknown".
            HttpResponseMessage? httpResponse = null;
            string? response = null;
            ResonanceCloudPatientListResponse? cloudPatientList = null;

            // Request types other than the four cases fall through and get no reply.
            switch (request.RequestType)
            {
                case "querySubjectList":
                    MainWorker.AddActivityMessage("Device requested patient list.");
                    try
                    {
                        // Send request to the cloud
                        httpResponse = await ResonanceCloudHandler.RequestAsync(request);
                        // A non-success status throws here after httpResponse is set, so, for
                        // example, a 404 reply is reported to the device with HttpStatusCode
                        // "NotFound".
                        httpResponse.EnsureSuccessStatusCode();
                        response = await httpResponse.Content.ReadAsStringAsync();
                        // Prepare the cloud response (cut away useless information)
                        cloudPatientList = JsonSerializer.Deserialize<ResonanceCloudPatientListResponse>(response ?? string.Empty);
                    }
                    catch (Exception ex)
                    {
                        MainWorker.AddActivityMessage("Failed to download patient list!");
                        MainWorker.Log($"ERROR: {ex.Message}");
                        byte[] tErrorData = ResonanceProtocolHandler.EncodeJson(new ResonanceJsonResponse { ResponseType = "error", OriginalRequest = request.RequestType, OriginalRequestGUID = request.Guid, ErrorDescription = ex.Message, HttpStatusCode = httpResponse?.StatusCode.ToString() ?? "Unknown" });
                        await SendDataAsync(tErrorData);
                        // Leaving the switch from the catch means the success reply below is not
                        // sent after an error reply.
                        break;
                    }

                    // Send the encoded response to the device
                    MainWorker.AddActivityMessage("Received patient list from the cloud...");
                    // The success reply uses the type the request names as expected and echoes the
                    // request GUID; its Body is the trimmed list re-serialized under the key
                    // "subjects".
                    byte[] data = ResonanceProtocolHandler.EncodeJson(new ResonanceJsonResponse { ResponseType = request.ExpectedResponseType, OriginalRequest = request.RequestType, OriginalRequestGUID = request.Guid, Body = JsonSerializer.Serialize(cloudPatientList), HttpStatusCode = "OK" });
                    MainWorker.AddActivityMessage("Forwarding patient list to device");
                    await SendDataAsync(data);

                    break;
                case "transferSubjectData":
                    // Download and prepare the exam data from the device
                    MainWorker.AddActivityMessage("Uploading exam data from device to the cloud...");

                    try
                    {
                        // The incoming body is turned back into text and parsed into
                        // ResonanceCloudTransferSubjectDataBody, then written back into the
                        // request so RequestAsync receives the typed body; a parse failure reaches
                        // the catch with httpResponse still null.
                        var transferDataBody = JsonSerializer.Deserialize<ResonanceCloudTransferSubjectDataBody>(
                            request.Body?.ToString() ?? string.Empty
                        );
                        request.Body = transferDataBody;

                        // Upload exam data to the cloud
                        httpResponse = await ResonanceCloudHandler.RequestAsync(request);
                        // Only the status is checked; the upload reply body is not read, and the
                        // success reply to the device carries no Body.
                        httpResponse.EnsureSuccessStatusCode();
                    }
                    catch (Exception ex)
                    {
                        MainWorker.AddActivityMessage("Failed to upload exam data!");
                        MainWorker.Log($"ERROR: {ex.Message}");
                        byte[] tErrorDataEx = ResonanceProtocolHandler.EncodeJson(new ResonanceJsonResponse { ResponseType = "error", OriginalRequest = request.RequestType, OriginalRequestGUID = request.Guid, ErrorDescription = ex.Message, HttpStatusCode = httpResponse?.StatusCode.ToString() ?? "Unknown" });
                        await SendDataAsync(tErrorDataEx);
                        break;
                    }

                    // Build response packet
                    byte[] tSuccessData = ResonanceProtocolHandler.EncodeJson(new ResonanceJsonResponse { ResponseType = request.ExpectedResponseType, OriginalRequest = request.RequestType, OriginalRequestGUID = request.Guid, HttpStatusCode = "OK" });

                    // Send the encoded response to the device
                    MainWorker.AddActivityMessage("Forwarding response to device...");
                    await SendDataAsync(tSuccessData);
                    break;
                case "queryTransferState":
                    MainWorker.AddActivityMessage("Device requested upload verification...");
                    try
                    {
                        // Send upload verification request to the cloud
                        httpResponse = await ResonanceCloudHandler.RequestAsync(request);
                        httpResponse.EnsureSuccessStatusCode();
                        // The cloud's reply text is forwarded to the device unchanged as the Body
                        // of the response, without parsing.
                        response = await httpResponse.Content.ReadAsStringAsync();
                    }
                    catch (Exception ex)
                    {
                        MainWorker.AddActivityMessage("Failed to query upload state!");
                        MainWorker.Log($"ERROR: {ex.Message}");
                        byte[] tErrorStateData = ResonanceProtocolHandler.EncodeJson(new ResonanceJsonResponse { ResponseType = "error", OriginalRequest = request.RequestType, OriginalRequestGUID = request.Guid, ErrorDescription = ex.Message, HttpStatusCode = httpResponse?.StatusCode.ToString() ?? "Unknown" });
                        await SendDataAsync(tErrorStateData);
                        break;
                    }

                    // Build response packet
                    byte[] stateData = ResonanceProtocolHandler.EncodeJson(new ResonanceJsonResponse { ResponseType = request.ExpectedResponseType, OriginalRequest = request.RequestType, OriginalRequestGUID = request.Guid, Body = response ?? string.Empty, HttpStatusCode = "OK" });
                    MainWorker.AddActivityMessage("Informing the device...");
                    await SendDataAsync(stateData);
                    break;
                // A ping makes no cloud call and sends no reply.
                case "ping":
                    break;
            }
        }

        private static void HandleResonanceJsonResponse(ResonanceJsonResponse response, string direction)
        {

        }

        private static void HandleResonanceCommandPacket(ResonanceCommandPacket cmd, string direction)
        {

        }

        /// <summary>
        /// Disposes the USB handler and stops the one-second timer when the control is removed.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _activityTimer.Stop();
            ResonanceMedicalDevice?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
