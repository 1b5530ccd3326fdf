/*
 * Native command frame whose length bytes and checksum are always derived from the payload,
 * between fixed start 'K' and end 'k' bytes that match the protocol handler.
 */
using System;

namespace ResonanceCloudBridge.Objects
{
    public class ResonanceCommandPacket
    {
        /// <summary>
        /// Starts as 10 zero bytes, so a packet built without a payload still has length 10.
        /// </summary>
        private Byte[] _payload = new Byte[10];

        public Byte SOP { get; private set; } = 0x4B;
        public Byte ID { get; set; }
        /// <summary>
        /// Big-endian length of the payload: a 10-byte payload gives LenMSB 0 and LenLSB 0x0A.
        /// </summary>
        public Byte LenMSB { get { return (Byte)(Payload.Length >> 8); } }
        public Byte LenLSB { get { return (Byte)(Payload.Length & 0xFF); } }
        public Byte[] Payload
        {
            get { return this._payload; }
            set
            {
                // Null becomes 10 zero bytes. With ID 0x43, a shorter array is copied into a
                // zero-filled 10-byte one, so {1,2,3} becomes 1, 2, 3 and seven zeros, which only
                // works if ID was set first.
                if (value == null)
                {
                    this._payload = new Byte[10];
                }
                else
                {
                    if (value.Length < 10 && ID == 0x43)
                    {
                        Byte[] newPayload = new Byte[10];
                        Array.Copy(value, newPayload, value.Length);
                        this._payload = newPayload;
                    }
                    else
                    {
                        this._payload = value;
                    }
                }
            }
        }
        /// <summary>
        /// XOR of every payload byte, recomputed on each read.
        /// </summary>
        public Byte CRC
        {
            get
            {
                Byte crc = 0;

                foreach (Byte b in Payload)
                {
                    crc ^= b;
                }

                return crc;
            }
        }
        public Byte EOP { get; } = 0x6B;
    }
}
