/*
 * Tests the text parsers for the gateway's discovery reply and for the erase-status reply, using
 * fixed messages and no network. GatewayInfo.Parse returns the shared GatewayInfo.Invalid instance
 * for any reply that fails its checks. EraseStatus.Parse reads from a byte buffer up to an
 * explicit length.
 */
using System;
using System.Net;
using System.Text;
using Selsatia.LanGateway;
using Xunit;

namespace Selsatia.Tests
{
    public class GatewayInfoParseTests
    {
        /// <summary>
        /// Lacks the MODE line and the empty line that ends a reply; tests append these as needed.
        /// </summary>
        const string Found = "FOUND\nTARGET: SELSATIA Lan-Gateway\nSERIAL-NUMBER: 0815\nNAME: gw-1\nVERSION: 1.2\nTCP-PORT: 4000\n";

        [Fact]
        public void FullReplyGivesEveryField()
        {
            GatewayInfo info = GatewayInfo.Parse(IPAddress.Loopback, Found + "MODE: Update\n\n");

            Assert.True(info.IsValid);
            Assert.Equal(IPAddress.Loopback, info.IpAddress);
            Assert.Equal("0815", info.SerialNumber);
            Assert.Equal("gw-1", info.Name);
            Assert.Equal("1.2", info.Version);
            Assert.Equal(4000, info.TcpPort);
            Assert.Equal("Update", info.Mode);
        }

        [Fact]
        public void WithoutModeTheModeIsApplication()
        {
            Assert.Equal("Application", GatewayInfo.Parse(IPAddress.Loopback, Found + "\n").Mode);
        }

        [Theory]
        [InlineData("FOUND\nTARGET: Other\nSERIAL-NUMBER: 0815\nNAME: gw-1\nVERSION: 1.2\nTCP-PORT: 4000\n\n")]
        [InlineData("FOUND\nTARGET: SELSATIA Lan-Gateway\nNAME: gw-1\nVERSION: 1.2\nTCP-PORT: 4000\n\n")]
        [InlineData("FOUND\nTARGET: SELSATIA Lan-Gateway\nSERIAL-NUMBER: 0815\nNAME: gw-1\nVERSION: 1.2\nTCP-PORT: port\n\n")]
        [InlineData(Found)]
        public void MalformedReplyGivesInvalid(string message)
        {
            Assert.Same(GatewayInfo.Invalid, GatewayInfo.Parse(IPAddress.Loopback, message));
        }
    }

    public class EraseStatusParseTests
    {
        static EraseStatus Parse(string message)
        {
            // A trailing '0' goes into the bytes but not into the length passed, so the test
            // checks that Parse stops at that length; "Status: 42" read in full would give 420.
            byte[] bytes = Encoding.ASCII.GetBytes(message + "0");
            return EraseStatus.Parse(bytes, message.Length);
        }

        [Fact]
        public void PercentageIsReadAndReadyOnlyAt100()
        {
            EraseStatus status = Parse("Status: 42");
            Assert.Equal(42, status.Status);
            Assert.False(status.IsReady);
            // Only 100 counts as ready; 42 does not.
            Assert.True(Parse("Status: 100").IsReady);
        }

        [Fact]
        public void ReplyWithoutStatusThrows()
        {
            // A reply with no "Status:" part makes Parse throw FormatException instead of
            // returning a value.
            Assert.Throws<FormatException>(() => Parse("Erasing"));
        }
    }
}
