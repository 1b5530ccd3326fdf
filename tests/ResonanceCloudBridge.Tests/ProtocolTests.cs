using ResonanceCloudBridge.Handlers;
using ResonanceCloudBridge.Objects;

namespace ResonanceCloudBridge.Tests;

public class ProtocolTests
{
    [Fact]
    public void EncodedJsonResponseDecodesToAnEqualResponse()
    {
        var response = new ResonanceJsonResponse
        {
            ResponseType = "subjectList",
            OriginalRequest = "querySubjectList",
            OriginalRequestGUID = "7f1c",
            ErrorDescription = "none",
            HttpStatusCode = "OK",
            Body = "{\"subjects\":[]}"
        };

        var decoded = Assert.IsType<ResonanceJsonResponse>(ResonanceProtocolHandler.Decode(ResonanceProtocolHandler.EncodeJson(response)));

        Assert.Equivalent(response, decoded, strict: true);
    }

    [Fact]
    public void CommandPacketRoundTrips()
    {
        var packet = new ResonanceCommandPacket { ID = (byte)ResonanceCommandType.Identification, Payload = "RS15-0042"u8.ToArray() };

        var decoded = Assert.IsType<ResonanceCommandPacket>(ResonanceProtocolHandler.Decode(ResonanceProtocolHandler.EncodeCommand(packet)));

        Assert.Equal(packet.ID, decoded.ID);
        Assert.Equal(packet.Payload, decoded.Payload);
    }
}
