/*
 * Exercises ResonanceProtocolHandler's framing: STK 0x4B, an ID byte, a big-endian length of 2
 * bytes or 3 above 0xFFFF, the payload, an XOR check byte and ETK 0x6B. Tests encode with
 * EncodeJson or EncodeCommand and decode back with Decode, check one exact byte layout, and feed
 * truncated or corrupted frames to Decode and FindPacket to see which message each rejection
 * carries.
 */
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

    [Fact]
    public void ShortStartCommandPayloadIsZeroPaddedAndFramed()
    {
        var packet = new ResonanceCommandPacket { ID = 0x43, Payload = [0x16, 0x04, 0x01] };

        // The length 0x000A counts 10 payload bytes, the 3 given plus 7 zeros; zeros leave the XOR
        // unchanged, so the check byte is 0x16 ^ 0x04 ^ 0x01 = 0x13.
        Assert.Equal(new byte[] { 0x4B, 0x43, 0x00, 0x0A, 0x16, 0x04, 0x01, 0, 0, 0, 0, 0, 0, 0, 0x16 ^ 0x04 ^ 0x01, 0x6B },
            ResonanceProtocolHandler.EncodeCommand(packet));
    }

    [Theory]
    [InlineData(0xFFFF, 2)]
    [InlineData(0x10000, 3)]
    public void LongJsonFramesRoundTrip(int payloadLength, int lengthBytes)
    {
        var response = new ResonanceJsonResponse { ResponseType = "subjectList" };
        // The payload is the JSON plus its trailing zero; each 'x' of the body adds one byte.
        int bare = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(response).Length + 1;
        response.Body = new string('x', payloadLength - bare);

        byte[] frame = ResonanceProtocolHandler.EncodeJson(response);

        // Two bytes for STK and ID, the length bytes, the payload, then check byte and ETK:
        // 0x10000 with 3 length bytes gives 65543 bytes.
        Assert.Equal(2 + lengthBytes + payloadLength + 2, frame.Length);
        var decoded = Assert.IsType<ResonanceJsonResponse>(ResonanceProtocolHandler.Decode(frame));
        Assert.Equal(response.Body, decoded.Body);
    }

    [Fact]
    public void MalformedFramesAreRejected()
    {
        byte[] small = ResonanceProtocolHandler.EncodeJson(new ResonanceJsonResponse { ResponseType = "done" });
        byte[] large = ResonanceProtocolHandler.EncodeJson(new ResonanceJsonResponse { ResponseType = "done", Body = new string('x', 0x10000) });

        Assert.Contains("STK", Assert.Throws<ArgumentException>(() => ResonanceProtocolHandler.Decode([0x01, 0x02, 0x6B])).Message);
        Assert.Contains("< 7", Assert.Throws<ArgumentException>(() => ResonanceProtocolHandler.Decode([0x4B, 0x61, 0x00, 0x00, 0x6B])).Message);
        // Dropping the last byte removes ETK.
        Assert.Contains("ETK", Assert.Throws<ArgumentException>(() => ResonanceProtocolHandler.Decode(small[..^1])).Message);
        // A wrong CRC on a 2-byte frame falls through to the extended reading, which overruns it.
        Assert.Throws<ArgumentException>(() => ResonanceProtocolHandler.Decode(Corrupt(small, ^2)));
        // On this frame with 3 length bytes, FindPacket reports a flipped check byte as a CRC
        // failure.
        Assert.Contains("CRC check failed", Assert.Throws<ArgumentException>(() => ResonanceProtocolHandler.FindPacket(Corrupt(large, ^2), 0)).Message);
        // Flipping ETK and appending a fresh 0x6B leaves a 0x6B at the end, but one byte past
        // where the length puts it.
        Assert.Contains("ETK is not where", Assert.Throws<ArgumentException>(() => ResonanceProtocolHandler.FindPacket([.. Corrupt(large, ^1), 0x6B], 0)).Message);
    }

    [Fact]
    public void JsonWithNeitherTypeKeyDecodesToABareObject()
    {
        // EncodeCommand with ID 0x61 builds a JSON frame by hand, holding JSON and a trailing zero
        // but no type key.
        byte[] frame = ResonanceProtocolHandler.EncodeCommand(new ResonanceCommandPacket { ID = 0x61, Payload = [.. "{\"a\":1}"u8, 0] });

        Assert.Equal(typeof(object), ResonanceProtocolHandler.Decode(frame).GetType());
    }

    private static byte[] Corrupt(byte[] frame, Index at)
    {
        // The copy keeps small and large intact for the later checks; XOR with 0xFF flips every
        // bit, so the byte always changes.
        byte[] copy = (byte[])frame.Clone();
        copy[at] ^= 0xFF;
        return copy;
    }
}
