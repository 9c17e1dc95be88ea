/*
 * Sends a fixed three-step ICMP echo sequence to a host before connecting, using the packet sizes,
 * per-packet timeout and inter-step pause from PortKnockOptions. The internal Execute overload
 * takes the sender and the wait as delegates, and the public overload supplies SendPacket and
 * Thread.Sleep.
 */
namespace PelmeVia.Remote
{
    using System;
    using System.Net.NetworkInformation;
    using System.Threading;

    internal static class PortKnockService
    {
        public static void Execute(string host, PortKnockOptions options)
        {
            Execute(host, options, SendPacket, Thread.Sleep);
        }

        internal static void Execute(string host, PortKnockOptions options,
            Action<string, int, int> sendPacket, Action<int> wait)
        {
            // Disabled or null options return before the host is checked, so a blank host only
            // matters when knocking is on.
            if (options == null || !options.Enabled) return;
            if (string.IsNullOrWhiteSpace(host))
                throw new InvalidOperationException("Не указан адрес для PortKnocking.");
            if (sendPacket == null || wait == null) throw new ArgumentNullException();

            int[] sizes = new[] { options.Icmp1Bytes, options.Icmp2Bytes, options.Icmp3Bytes };
            for (int index = 0; index < sizes.Length; index++)
            {
                sendPacket(host.Trim(), sizes[index], options.PacketTimeoutMilliseconds);
                // Waits happen only between steps, giving two pauses for three packets: a 500 ms
                // delay adds 1000 ms in total.
                if (index < sizes.Length - 1 && options.StepDelayMilliseconds > 0)
                    wait(options.StepDelayMilliseconds);
            }
        }

        /// <summary>
        /// The payload is filled with one constant byte. The PingReply is ignored, so a timeout or
        /// an unreachable reply does not stop the sequence; only exceptions are wrapped and
        /// rethrown.
        /// </summary>
        private static void SendPacket(string host, int payloadBytes, int timeoutMilliseconds)
        {
            byte[] payload = new byte[payloadBytes];
            for (int index = 0; index < payload.Length; index++) payload[index] = 0x5a;

            try
            {
                using (Ping ping = new Ping())
                {
                    // TTL 128 with the don't-fragment flag set.
                    PingOptions packetOptions = new PingOptions(128, true);
                    ping.Send(host, timeoutMilliseconds, payload, packetOptions);
                }
            }
            catch (Exception error)
            {
                throw new InvalidOperationException("Не удалось отправить ICMP-шаг PortKnocking на " + host + ".", error);
            }
            finally
            {
                Array.Clear(payload, 0, payload.Length);
            }
        }
    }
}
