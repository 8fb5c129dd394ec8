/*
 * Sends an acknowledgement through UdpSession and reads the datagram back on a loopback socket.
 * One Parse must yield the whole packet with the command, guid and account name.
 */
using System.Net;
using System.Net.Sockets;
using JemergencyLib;
using Xunit;

namespace Jemergency.Tests
{
    public class UdpSessionTests
    {
        [Fact]
        public void AcknowledgedArrivesAtThePortAsAFramedPacket()
        {
            // The target below has port 0, yet the test expects the datagram on 62389, whatever
            // port the endpoint carries.
            using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 62389));
            // A lost datagram then ends the test with an exception instead of a hang.
            receiver.Client.ReceiveTimeout = 5000;
            var account = new Account { Name = "Ann", Location = "Ward 3" };

            Assert.True(UdpSession.Acknowledged(new IPEndPoint(IPAddress.Loopback, 0), "guid-1", account));

            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            byte[] bs = receiver.Receive(ref from);
            Protocol? p = Protocol.Parse(ref bs);
            Assert.Equal("acknowledged", (string?)p!.payload!["cmd"]);
            Assert.Equal("guid-1", (string?)p.payload["guid"]);
            Assert.Equal("Ann", (string?)p.payload["name"]);
        }
    }
}
