/*
 * Checks ResonanceCloudHandler.RequestAsync against a LoopbackHttpServer, reading what the server
 * saw after the awaited response. GET must carry the request's headers, POST must send the body as
 * JSON, and an upper-case method must fail before any request reaches the server.
 */
using System.Collections.Specialized;
using System.Text.Json;
using ResonanceCloudBridge.Handlers;
using ResonanceCloudBridge.Objects;

namespace ResonanceCloudBridge.Tests;

public class CloudHandlerTests
{
    [Fact]
    public async Task GetSendsTheRequestHeaders()
    {
        string? method = null;
        NameValueCollection? headers = null;
        // The tuple assignment runs on the server's loop before the response is closed, so both
        // values are set once the awaited call returns.
        using var server = new LoopbackHttpServer(context => (method, headers) = (context.Request.HttpMethod, context.Request.Headers));
        var request = new ResonanceJsonRequest
        {
            Method = "get",
            Url = server.Url + "api/IntegrationEvent",
            Headers = { { "SearchType", "Rowkey" }, { "SearchParameters", "KEYT1" } }
        };

        using var response = await ResonanceCloudHandler.RequestAsync(request);

        response.EnsureSuccessStatusCode();
        Assert.Equal("GET", method);
        Assert.Equal(("Rowkey", "KEYT1"), (headers?["SearchType"], headers?["SearchParameters"]));
    }

    [Fact]
    public async Task PostSendsTheBodyAsJson()
    {
        string? method = null, contentType = null, content = null;
        using var server = new LoopbackHttpServer(context =>
        {
            (method, contentType) = (context.Request.HttpMethod, context.Request.ContentType);
            content = new StreamReader(context.Request.InputStream).ReadToEnd();
        });
        var body = new ResonanceCloudTransferSubjectDataBody { DeviceName = "RS15", DeviceSerialNumber = "RS15-0042", TransferIdKey = "T1", IntegrationIdKey = "KEY", Payload = "{}" };

        using var response = await ResonanceCloudHandler.RequestAsync(new ResonanceJsonRequest { Method = "post", Url = server.Url, Body = body });

        response.EnsureSuccessStatusCode();
        Assert.Equal("POST", method);
        Assert.StartsWith("application/json", contentType);
        // Default deserializer options and a strict match mean every property must come back with
        // its value, so the handler has to write names this type's default contract reads.
        Assert.Equivalent(body, JsonSerializer.Deserialize<ResonanceCloudTransferSubjectDataBody>(content!), strict: true);
    }

    [Fact]
    public async Task UpperCaseMethodIsRefused()
    {
        using var server = new LoopbackHttpServer(_ => { });

        await Assert.ThrowsAsync<HttpRequestException>(() => ResonanceCloudHandler.RequestAsync(new ResonanceJsonRequest { Method = "GET", Url = server.Url }));
        // Zero shows the refusal happens before anything is sent.
        Assert.Equal(0, server.Requests);
    }
}
