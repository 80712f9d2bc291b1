/*
 * Factory values that FactoryReset writes back to a gateway. They cover the device name, network
 * addressing, the time server and the DHCP flag, plus one location Id, time zone and UTC offset
 * applied to each of the DisplayCount displays.
 */
using System;

namespace Selsatia.LanGateway
{
    public class GatewayDefaults
    {
        public const int DisplayCount = 2;
        public const string LocationId = "GEE1900000";
        public const string TimeZone = "d06c359f";
        public const int utcOffset = 60;
        public const string DeviceName = "Selsatia-LanGateway";
        public const string Ip = "192.168.0.10";
        public const string SubnetMask = "255.255.255.0";
        public const string DefaultGateway = "192.168.0.1";
        public const string DnsServer = "192.168.0.1";
        public const string AltDnsServer = "192.168.0.1";
        public const string NtpServer = "ptbtime1.ptb.de";
        public const bool UseDhcp = true;
    }
}
