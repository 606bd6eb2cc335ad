/*
 * Asks an NTP server over UDP for the current time and converts its transmit timestamp to a UTC
 * DateTime, returning null on any failure.
 */
using System.Net.Sockets;
using System.Net;

namespace DalvoNo.Licensing.Services;

public class NtpTimeService : ITimeService
{
    public async Task<DateTime?> GetNetworkTimeAsync()
    {
        try
        {
            const string ntpServer = "pool.ntp.org";
            byte[] ntpData = new byte[48];
            // 0x1B sets NTP version 3 and client mode in the first header byte, and the other 47
            // bytes stay zero.
            ntpData[0] = 0x1B;

            var addresses = await Dns.GetHostAddressesAsync(ntpServer);
            if (addresses.Length == 0) return null;

            IPEndPoint ipEndPoint = new IPEndPoint(addresses[0], 123);
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            
            await socket.ConnectAsync(ipEndPoint);
            // The timeout applies to the blocking Receive below, which throws after 3000 ms so the
            // method returns null.
            socket.ReceiveTimeout = 3000;
            socket.Send(ntpData);
            socket.Receive(ntpData);

            // Bytes 40 to 47 hold the transmit timestamp: whole seconds since 1900, then a 32-bit
            // fraction, both big-endian on the wire.
            ulong intPart = (ulong)BitConverter.ToUInt32(ntpData, 40);
            ulong fractPart = (ulong)BitConverter.ToUInt32(ntpData, 44);

            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);

            // The fraction is in units of 1/2^32 s, so 0x80000000 adds 500 ms. fractPart*1000 fits
            // in a ulong because fractPart is below 2^32.
            var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);
            var networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds((long)milliseconds);

            return networkDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reverses the four bytes of the low 32 bits, so 0x11223344 becomes 0x44332211. Higher bits
    /// are dropped.
    /// </summary>
    private static uint SwapEndianness(ulong x)
    {
        return (uint)(((x & 0x000000ff) << 24) + ((x & 0x0000ff00) << 8) + ((x & 0x00ff0000) >> 8) + ((x & 0xff000000) >> 24));
    }
}
