namespace ResonanceCloudBridge.Objects
{
    /// <summary>
    /// IDs of the device's command packets. 0x43 (start) and 0x61 (a JSON frame) are written where
    /// they are used.
    /// </summary>
    public enum ResonanceCommandType : byte
    {
        /// <summary>
        /// Sent by the bridge once a second, with the selected language as its payload.
        /// </summary>
        ActualTime = 0x54,

        /// <summary>
        /// Sent by the device; its payload is the serial number, padded with zeros.
        /// </summary>
        Identification = 0x49
    }
}
