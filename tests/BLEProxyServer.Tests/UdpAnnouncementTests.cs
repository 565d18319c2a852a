/*
 * Sends one announcement through BLEUdpClient to the loopback broadcast address and checks its
 * size, its port bytes and its name field.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BLEProxyServer.Tests
{
    public class UdpAnnouncementTests
    {
        [Fact]
        public void AnnouncementIsBroadcastWithThePortHighByteFirstAndTheName()
        {
            // The broadcast address of this machine's loopback network: the listener bound to it
            // receives only what is broadcast there.
            IPAddress broadcast = IPAddress.Parse("127.255.255.255");
            IPAddress configured = Utility.UDP_BROADCAST_ADDRESS;
            // The static address is swapped for this test and restored in finally, even when an
            // assertion fails.
            Utility.UDP_BROADCAST_ADDRESS = broadcast;
            try
            {
                using (UdpClient listener = new UdpClient(new IPEndPoint(broadcast, Utility.UDP_GROUP_PORT)))
                {
                    // Receive throws after 5000 ms instead of hanging when nothing arrives.
                    listener.Client.ReceiveTimeout = 5000;
                    new BLEUdpClient().SendUdpPackets(2003, "Anne");

                    IPEndPoint sender = null;
                    byte[] datagram = listener.Receive(ref sender);
                    Assert.Equal(Utility.BUFFER_SIZE, datagram.Length);
                    // 2003 is 0x07D3, so byte 8 holds 0x07 and byte 9 holds 0xD3.
                    Assert.Equal(new byte[] { 0x07, 0xD3 }, datagram.Skip(8).Take(2));
                    Assert.Equal("Anne", Encoding.ASCII.GetString(datagram, Utility.BLE_NAME_STORAGE_BUFFER_STARTING_INDEX, 4));
                    // The byte right after the four name characters must be zero.
                    Assert.Equal(0, datagram[Utility.BLE_NAME_STORAGE_BUFFER_STARTING_INDEX + 4]);
                }
            }
            finally
            {
                Utility.UDP_BROADCAST_ADDRESS = configured;
            }
        }
    }
}
