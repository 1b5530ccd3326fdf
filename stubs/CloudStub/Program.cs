// Stand-in for the cloud API and the update server that the bridge calls (by default at
// https://cloud-data.example). It does the work of the endpoints that the bridge calls, on the
// bridge's own JSON classes, keeps its transfer states in memory and reads its patients from
// patients.json and its installers from updates/ beside this file. Start it with
//   dotnet run --project stubs/CloudStub -- --urls http://127.0.0.1:5080
// and point the bridge at it with RESONANCE_CLOUD_URL=http://127.0.0.1:5080.
using System.Security.Cryptography;
using System.Text.Json;
using ResonanceCloudBridge.Objects;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string root = app.Environment.ContentRootPath;
string updatesFolder = Path.Combine(root, "updates");
List<ResonanceCloudTransferStateResponse> transferStates = [];

app.MapGet("/api/ActionGetPatientList", () =>
{
    ResonanceCloudPatientListResponse? patients = JsonSerializer.Deserialize<ResonanceCloudPatientListResponse>(File.ReadAllText(Path.Combine(root, "patients.json")));
    return Results.Json(patients);
});

// Records the transfer's state: it fails when Payload is not an exam payload of this transfer.
app.MapPost("/api/ActionPayloadUpload", (ResonanceCloudTransferSubjectDataBody body, HttpContext context) =>
{
    bool isExamPayload;
    try
    {
        isExamPayload = JsonSerializer.Deserialize<ResonanceJsonExamPayload>(body.Payload)?.TransferIdKey == body.TransferIdKey;
    }
    catch (JsonException)
    {
        isExamPayload = false;
    }

    lock (transferStates)
    {
        transferStates.Add(new ResonanceCloudTransferStateResponse
        {
            RowKey = body.IntegrationIdKey + body.TransferIdKey,
            TransferIdKey = body.TransferIdKey,
            IntegrationIdKey = body.IntegrationIdKey,
            DeviceName = body.DeviceName,
            DeviceSerialNumber = body.DeviceSerialNumber,
            PayloadSize = body.Payload.Length,
            SenderIP = context.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
            EndpointURL = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}",
            SendFail = !isExamPayload
        });
    }
    return Results.Ok();
});

app.MapGet("/api/IntegrationEvent", (HttpRequest request) =>
{
    if (request.Headers["SearchType"] != "Rowkey")
    {
        return Results.BadRequest("Only SearchType Rowkey is served.");
    }

    string rowKey = request.Headers["SearchParameters"].ToString();
    lock (transferStates)
    {
        return Results.Json(transferStates.Where(t => t.RowKey == rowKey).ToArray());
    }
});

// The newest ResonanceSetup_<version>.exe in updates/.
app.MapGet("/api/UpdateManifest", (HttpRequest request) =>
{
    var newest = (Directory.Exists(updatesFolder) ? Directory.GetFiles(updatesFolder, "ResonanceSetup_*.exe") : [])
        .Select(path => (Path: path, Version: Version.TryParse(Path.GetFileNameWithoutExtension(path)["ResonanceSetup_".Length..], out Version? version) ? version : null))
        .Where(file => file.Version is not null)
        .OrderByDescending(file => file.Version)
        .FirstOrDefault();
    if (newest.Path is null)
    {
        return Results.NotFound();
    }

    using FileStream installer = File.OpenRead(newest.Path);
    return Results.Json(new UpdateManifest(
        "ResonanceCloudBridge",
        newest.Version!,
        new Uri($"{request.Scheme}://{request.Host}/updates/{Path.GetFileName(newest.Path)}"),
        Convert.ToHexString(SHA256.HashData(installer)),
        File.GetLastWriteTimeUtc(newest.Path),
        false));
});

app.MapGet("/updates/{file}", (string file) =>
{
    string path = Path.Combine(updatesFolder, Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
});

app.Run();
