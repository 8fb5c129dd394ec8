/*
 * Tests the framing of Protocol. A payload built with ToBytes comes back whole through Parse.
 * Parse cuts one complete packet off the front of a buffer per call, returns null while a packet
 * is incomplete, and throws on a bad header.
 */
using System.Text;
using System.Text.Json.Nodes;
using JemergencyLib;
using Xunit;

namespace Jemergency.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// With sequence 0 fixed, equal cmd values give equal bytes, so leftover bytes can be
        /// compared with a fresh packet.
        /// </summary>
        private static byte[] Packet(string cmd)
        {
            return new Protocol(0) { payload = new JsonObject { { "cmd", cmd } } }.ToBytes()!;
        }

        [Fact]
        public void PayloadSurvivesToBytesThenParse()
        {
            byte[] bs = new Protocol(7) { payload = new JsonObject { { "cmd", "help" }, { "name", "Zoë" } } }.ToBytes()!;

            Protocol? p = Protocol.Parse(ref bs);

            Assert.NotNull(p);
            Assert.Equal(7, p.sequence);
            Assert.Equal("help", (string?)p.payload!["cmd"]);
            Assert.Equal("Zoë", (string?)p.payload["name"]);
            // Parse takes the buffer by ref and removes the bytes it consumed, so an empty buffer
            // means the packet was exactly one frame.
            Assert.Empty(bs);
        }

        [Fact]
        public void TwoPacketsInOneBufferComeOutOneAtATime()
        {
            byte[] bs = [.. Packet("login"), .. Packet("cancel")];

            Assert.Equal("login", (string?)Protocol.Parse(ref bs)!.payload!["cmd"]);
            Assert.Equal(Packet("cancel"), bs);
            Assert.Equal("cancel", (string?)Protocol.Parse(ref bs)!.payload!["cmd"]);
            Assert.Empty(bs);
        }

        [Fact]
        public void PartialPacketGivesNullAndKeepsItsBytes()
        {
            byte[] whole = Packet("userlist");
            // Dropping only the last byte leaves all but the end present, and Parse must still
            // wait for the rest.
            byte[] bs = whole[..(whole.Length - 1)];
            byte[] kept = (byte[])bs.Clone();

            Assert.Null(Protocol.Parse(ref bs));
            Assert.Equal(kept, bs);
        }

        [Fact]
        public void WrongMagicThrows()
        {
            byte[] bs = Packet("login");
            // Only the first four bytes change, so the length and payload stay valid and only the
            // header check can fail.
            Encoding.UTF8.GetBytes("XJEM").CopyTo(bs, 0);

            Assert.Throws<InvalidPacketException>(() => Protocol.Parse(ref bs));
        }
    }
}
