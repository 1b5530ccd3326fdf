/*
 * Frames and unframes packets laid out as STK 'K', an ID byte, a big-endian length of 2 or 3
 * bytes, the payload, an XOR checksum of the payload, and ETK 'k'. EncodeCommand writes a native
 * command from the packet's own fields, and EncodeJson writes a JSON response with ID 'a' and a 0
 * terminator. Decode locates a frame in a received buffer and asks FindPacket for the payload
 * length, and FindPacket validates the ETK position and checksum through CheckCRC and
 * CalculateCRC. Decode then returns either a command packet or a deserialized JSON request or
 * response.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using ResonanceCloudBridge.Objects;

namespace ResonanceCloudBridge.Handlers
{
    public static class ResonanceProtocolHandler
    {
        const Byte STK = 0x4B; // 'K'
        const Byte ETK = 0x6B; // 'k'
        const Byte ID = 0x61; // 'a'

        /// <summary>
        /// The length bytes and CRC come from the packet's properties, so this frame always has a
        /// 2-byte length and the checksum covers only the payload.
        /// </summary>
        public static Byte[] EncodeCommand(ResonanceCommandPacket cmd)
        {
            var response = new List<Byte> { cmd.SOP, cmd.ID, cmd.LenMSB, cmd.LenLSB };

            response.AddRange(cmd.Payload);
            response.Add(cmd.CRC);
            response.Add(cmd.EOP);

            return response.ToArray();
        }

        public static Byte[] EncodeJson(ResonanceJsonResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response), "Response cannot be null");
            }

            string strJson = JsonSerializer.Serialize<ResonanceJsonResponse>(response);

            if (!strJson.StartsWith("{") || !strJson.EndsWith("}"))
            {
                throw new InvalidOperationException("Payload must be a valid JSON object");
            }

            byte[] jsonPayload = Encoding.UTF8.GetBytes(strJson);
            // The length counts the trailing 0. For the JSON "{}" the payload is 7B 7D 00, the
            // length is 3 and the CRC is 7B^7D^00 = 06, which gives 4B 61 00 03 7B 7D 00 06 6B.
            byte[] rawData = new byte[jsonPayload.Length + 1];
            Buffer.BlockCopy(jsonPayload, 0, rawData, 0, jsonPayload.Length);
            rawData[rawData.Length - 1] = 0;

            var responseLength = rawData.Length;
            var extendedLength = false;

            if (responseLength > 0xFFFF)
            {
                extendedLength = true;
            }

            // Lengths up to 0xFFFF drop the top byte and are sent as two big-endian bytes; larger
            // lengths use all three.
            var lenU = (Byte)((responseLength >> 16) & 0xFF);
            var lenH = (Byte)((responseLength >> 8) & 0xFF);
            var lenL = (Byte)(responseLength & 0xFF);
            var lenArr = extendedLength
                ? new Byte[] { lenU, lenH, lenL }
                : new Byte[] { lenH, lenL };

            Byte crc = 0;

            foreach (Byte byteVal in rawData)
            {
                crc = (Byte)(crc ^ byteVal);
            }

            List<Byte> packet = new List<Byte> { STK, ID };
            packet.AddRange(lenArr);
            packet.AddRange(rawData);
            packet.Add(crc);
            packet.Add(ETK);

            return packet.ToArray();
        }

        public static Object Decode(Byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data is null");
            }

            // The first 'K' byte in the buffer is taken as the frame start, and the last 'k' byte
            // must lie after it.
            int iStk = Array.IndexOf(data, STK);
            if (iStk == -1)
            {
                throw new ArgumentException("cannot find STK in data");
            }

            if (data.Length - iStk < 7)
            {
                throw new ArgumentException("data.length < 7");
            }

            int iEtk = Array.LastIndexOf(data, ETK);
            if (iEtk == -1 || iEtk < iStk)
            {
                throw new ArgumentException("cannot find ETK in data");
            }

            int length = FindPacket(data, iStk);
            // FindPacket reports only the length, so the header size is inferred from it: as in
            // EncodeJson, only a length above 0xFFFF has 3 bytes.
            int header = length > 0xFFFF ? 3 : 2;

            Byte[] rawPayload = new Byte[length];
            Buffer.BlockCopy(data, iStk + 2 + header, rawPayload, 0, length);

            // ASCII packets come in \0 terminated JSON strings, everything else is a native command
            if (rawPayload.Length == 0 || rawPayload[0] != (Byte)'{')
            {
                // ID is assigned before Payload in this initializer, so an ID of 0x43 is already
                // in place when the setter pads a short payload to 10 bytes.
                return new ResonanceCommandPacket
                {
                    ID = data[iStk + 1],
                    Payload = rawPayload
                };
            }

            // A payload written by EncodeJson ends in 0, which is dropped before decoding; a
            // payload without it is decoded whole.
            int jsonLength = rawPayload[^1] == 0
                ? rawPayload.Length - 1
                : rawPayload.Length;

            string json = Encoding.UTF8.GetString(rawPayload, 0, jsonLength);

            Object packet = new Object();

            // The type is chosen by a plain substring search, so the key can match anywhere in the
            // text, and "requestType" wins when both keys appear. When neither appears, a bare
            // Object is returned.
            if (json.Contains("requestType"))
            {
                packet = JsonSerializer.Deserialize<ResonanceJsonRequest>(json)!;
            }
            else if (json.Contains("responseType"))
            {
                packet = JsonSerializer.Deserialize<ResonanceJsonResponse>(json)!;
            }

            return packet;
        }

        /// <summary>
        /// XORs the len bytes starting at iPayload, and len 0 gives 0. The STK, ID, length, CRC and
        /// ETK bytes are never included.
        /// </summary>
        public static Byte CalculateCRC(Byte[] packet, int iPayload, int len)
        {
            Byte crc = 0;

            for (var i = iPayload; i < iPayload + len; ++i)
            {
                crc ^= packet[i];
            }

            return crc;
        }

        public static Boolean CheckCRC(Byte[] packet, int iPayload, int len, Byte crc)
        {
            return crc == CalculateCRC(packet, iPayload, len);
        }

        /// <summary>
        /// Returns the payload length of the frame at iStk after checking that ETK sits at the
        /// frame end and the CRC matches. A frame spans 2 (STK, ID) + header + length + 2 (CRC,
        /// ETK) bytes, so a 3-byte payload with a 2-byte length needs 9 bytes.
        /// </summary>
        public static int FindPacket(Byte[] data, int iStk)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data is null");
            }

            if (data.Length - iStk < 7)
            {
                throw new ArgumentException("data.length < 7");
            }

            // NORMAL LENGTH
            int length = (data[iStk + 2] << 8) | data[iStk + 3];
            int header = 2;
            int total = 2 + header + length + 2;    // including CRC and ETK

            if (iStk + total > data.Length)
            {
                throw new ArgumentException("data does not have enough bytes for a standard length");
            }

            // If the 2-byte reading does not end on ETK with a matching CRC, the same bytes are
            // reread as a 3-byte length. A buffer too short for the 2-byte reading has already
            // thrown above, before this second reading.
            if (data[iStk + total - 1] == ETK && CheckCRC(data, iStk + 2 + header, length, data[iStk + total - 2]))
            {
                return length;
            }

            // EXTENDED LENGTH
            length = (data[iStk + 2] << 16) | (data[iStk + 3] << 8) | data[iStk + 4];
            header = 3;
            total = 2 + header + length + 2;

            if (iStk + total > data.Length)
            {
                throw new ArgumentException("data does not have enough bytes for an extended length");
            }

            if (data[iStk + total - 1] != ETK)
            {
                throw new ArgumentException("extended length, ETK is not where it is supposed to be");
            }

            if (!CheckCRC(data, iStk + 2 + header, length, data[iStk + total - 2]))
            {
                throw new ArgumentException("extended length, CRC check failed");
            }

            return length;
        }
    }
}
