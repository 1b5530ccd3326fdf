// Stand-in for the MadWizard.WinUSBNet library (WinUSB devices on Windows), which NuGet does not
// serve. It holds only what UsbDeviceHandler calls. The USB device is played by a program that
// listens on TCP: the environment variable RESONANCE_USB_STUB=host:port names it, and without it
// no device is found. Both pipes share the one loopback connection, which keeps USB's transfer
// boundaries: each bulk transfer, either way, travels as a 4-byte big-endian length followed by
// its bytes.
using System.Buffers.Binary;
using System.ComponentModel;
using System.Net.Sockets;

namespace MadWizard.WinUSBNet
{
    public class USBDeviceInfo
    {
        public string DevicePath { get; init; } = string.Empty;
    }

    public class USBDeviceDescriptor
    {
        public string FullName { get; init; } = string.Empty;
    }

    public class USBInterface
    {
        public USBDevice Device { get; init; } = null!;
    }

    public class USBPipePolicy
    {
        /// <summary>
        /// Milliseconds; 0 waits for ever.
        /// </summary>
        public int PipeTransferTimeout { get; set; }
        public bool AutoClearStall { get; set; }
        public bool ShortPacketTerminate { get; set; }
    }

    public class USBException : Exception
    {
        public USBException(string message, Exception? innerException) : base(message, innerException) { }
    }

    public class USBPipe
    {
        private readonly Socket _socket;

        internal USBPipe(Socket socket, bool isIn)
        {
            _socket = socket;
            IsIn = isIn;
        }

        public bool IsIn { get; }
        public bool IsOut => !IsIn;
        public USBPipePolicy Policy { get; } = new();

        /// <summary>
        /// Returns one whole transfer of the peer, waiting for all of its bytes, or 0 once the peer
        /// has closed. When no transfer begins within PipeTransferTimeout it throws as WinUSB
        /// does, with the semaphore timeout (Win32 error 121) two levels down.
        /// </summary>
        public int Read(byte[] buffer)
        {
            int timeout = Policy.PipeTransferTimeout > 0 ? Policy.PipeTransferTimeout * 1000 : -1;
            if (!_socket.Poll(timeout, SelectMode.SelectRead))
            {
                throw new USBException("Failed to read from pipe.",
                    new IOException("Pipe transfer timed out.", new Win32Exception(121)));
            }
            try
            {
                byte[] header = new byte[4];
                if (!ReceiveAll(header, header.Length))
                {
                    return 0;
                }
                int length = BinaryPrimitives.ReadInt32BigEndian(header);
                if (length < 0 || length > buffer.Length)
                {
                    throw new USBException($"A transfer of {length} bytes does not fit the {buffer.Length}-byte buffer.", null);
                }
                if (!ReceiveAll(buffer, length))
                {
                    throw new USBException("The device closed within a transfer.", null);
                }
                return length;
            }
            catch (SocketException ex)
            {
                throw new USBException("Failed to read from pipe.", ex);
            }
        }

        /// <summary>
        /// Fills the first count bytes of buffer; false when the peer closes first.
        /// </summary>
        private bool ReceiveAll(byte[] buffer, int count)
        {
            for (int done = 0; done < count;)
            {
                int got = _socket.Receive(buffer, done, count - done, SocketFlags.None);
                if (got == 0)
                {
                    return false;
                }
                done += got;
            }
            return true;
        }

        /// <summary>
        /// Sends buffer as one transfer.
        /// </summary>
        public void Write(byte[] buffer)
        {
            byte[] transfer = new byte[4 + buffer.Length];
            BinaryPrimitives.WriteInt32BigEndian(transfer, buffer.Length);
            buffer.CopyTo(transfer, 4);
            try
            {
                _socket.Send(transfer);
            }
            catch (SocketException ex)
            {
                throw new USBException("Failed to write to pipe.", ex);
            }
        }
    }

    public class USBDevice : IDisposable
    {
        private const string StubVariable = "RESONANCE_USB_STUB";
        private readonly Socket _socket;

        /// <summary>
        /// One device while RESONANCE_USB_STUB names where the program playing it listens, else
        /// none. The interface GUID is not checked: the stand-in has only the one device.
        /// </summary>
        public static USBDeviceInfo[] GetDevices(string guidString)
        {
            string? endpoint = Environment.GetEnvironmentVariable(StubVariable);
            return string.IsNullOrWhiteSpace(endpoint)
                ? Array.Empty<USBDeviceInfo>()
                : new[] { new USBDeviceInfo { DevicePath = endpoint.Trim() } };
        }

        public USBDevice(USBDeviceInfo deviceInfo)
        {
            string[] parts = deviceInfo.DevicePath.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int port))
            {
                throw new USBException($"{StubVariable} must be host:port, not '{deviceInfo.DevicePath}'.", null);
            }

            _socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                _socket.Connect(parts[0], port);
            }
            catch (SocketException ex)
            {
                _socket.Dispose();
                throw new USBException($"Failed to open device at {deviceInfo.DevicePath}.", ex);
            }

            Pipes = new[] { new USBPipe(_socket, true), new USBPipe(_socket, false) };
            Descriptor = new USBDeviceDescriptor { FullName = $"Resonance Medical Device ({deviceInfo.DevicePath})" };
            Interfaces = new[] { new USBInterface { Device = this } };
        }

        public USBPipe[] Pipes { get; }
        public USBInterface[] Interfaces { get; }
        public USBDeviceDescriptor Descriptor { get; }

        public void Dispose()
        {
            _socket.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
