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
        public void AnnouncementCarriesThePortHighByteFirstAndTheName()
        {
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Any, Utility.UDP_GROUP_PORT)))
            {
                listener.Client.ReceiveTimeout = 5000;
                new BLEUdpClient().SendUdpPackets(2003, "Anne");

                IPEndPoint sender = null;
                byte[] datagram = listener.Receive(ref sender);
                Assert.Equal(Utility.BUFFER_SIZE, datagram.Length);
                Assert.Equal(new byte[] { 0x07, 0xD3 }, datagram.Skip(8).Take(2));
                Assert.Equal("Anne", Encoding.ASCII.GetString(datagram, Utility.BLE_NAME_STORAGE_BUFFER_STARTING_INDEX, 4));
                Assert.Equal(0, datagram[Utility.BLE_NAME_STORAGE_BUFFER_STARTING_INDEX + 4]);
            }
        }
    }
}
