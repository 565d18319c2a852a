/*
 * Announces a service on the local network by broadcasting a fixed-size UDP datagram that carries
 * a port number and a name. It also offers a lookup of the host's first IPv4 address. Each
 * instance holds one UdpClient and reuses it for every send.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using log4net;

namespace BLEProxyServer
{
    public class BLEUdpClient
    {
        UdpClient m_UdpClient;
        IPEndPoint m_ipEndPoint;

        /// <summary>
        /// To create UDP client.
        /// </summary>

        public BLEUdpClient()
        {
            m_UdpClient = new UdpClient();
            // Broadcast must be enabled; without it, sending to the broadcast address fails with a
            // socket error.
            m_UdpClient.EnableBroadcast = true;
        }
        

        /// <summary>
        /// Returns the first IPv4 address in the host's DNS entry, or null if there is none or the
        /// lookup throws.
        /// </summary>
        public static String GetLocalIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily.Equals(AddressFamily.InterNetwork))
                    {
                        return ip.ToString();
                    }
                }
            }
            catch (Exception exec)
            {
                log.Error(string.Format("Exception Occured in GetLocalIPAddress, Exception Details {0} ", exec.Message.ToString()));
            }
            return null;
        }
        
        public void SendUdpPackets(ushort portNumber, string manikinName)
        {
            byte[] buffer = null;
            byte[] port = null;

            try
            {

                // A new zero-filled buffer is made for each packet, so every byte not written
                // below stays 0.
                buffer = new byte[Utility.BUFFER_SIZE];

                m_ipEndPoint = new IPEndPoint(Utility.UDP_BROADCAST_ADDRESS, Utility.UDP_GROUP_PORT);

                port = BitConverter.GetBytes(portNumber);
                // Puts the port in network (big-endian) order: 5000 is 0x1388, which gives
                // buffer[8] = 0x13 and buffer[9] = 0x88.
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(port);
                }

                buffer[8] = port[0];
                buffer[9] = port[1];

                // A name longer than BLE_NAME_MAX_LENGTH is left out, so it cannot run past the
                // buffer; the packet still goes out.
                if (manikinName.Length <= Utility.BLE_NAME_MAX_LENGTH)
                {
                    for (int i = 0; i < manikinName.Length; i++)
                    {
                        // Takes the first byte of the char's two-byte form, which on a
                        // little-endian host is the low byte, so 'A' becomes 0x41 and non-ASCII
                        // characters lose their high byte.
                        buffer[Utility.BLE_NAME_STORAGE_BUFFER_STARTING_INDEX + i] = BitConverter.GetBytes(manikinName[i])[0];
                    }
                }

                m_UdpClient.Send(buffer, buffer.Length, m_ipEndPoint);

            }
            catch (Exception exec)
            {
                // A null manikinName or a failed send ends up here and is only logged; nothing is
                // reported to the caller.
                log.Error(string.Format("Exception Occured in SendUdpPackets, Exception Details {0} ", exec.Message.ToString()));
            }
        }

        /// <summary>
        /// A single static logger, used by both the instance method and the static method.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
