/*
 * Discovers LAN gateways at the given address, or the broadcast address when none is given, by
 * setting GatewayManager's search address before starting it. After a one-second wait it reads the
 * gateway list once. For each gateway it prints the discovery fields, connects a GatewayProxy and
 * reads the network settings plus each display's id, time zone and UTC offset. It closes each
 * connection before moving on and stops the manager at the end.
 */
using System;
using System.Net;
using System.Threading;
using Selsatia.LanGateway;

namespace FindGateways
{
    /// <summary>
    /// Finds the LAN gateways that answer at the address given (the broadcast address when none
    /// is given) and prints their settings.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // IPAddress.Parse throws FormatException on a malformed argument, so a bad address
            // ends the program before any search starts.
            GatewayManager.SearchAddress = args.Length > 0 ? IPAddress.Parse(args[0]) : IPAddress.Broadcast;
            GatewayManager.Start();
            // The one-second sleep gives gateways time to answer before Gateways is read below.
            Thread.Sleep(1000);

            foreach (GatewayInfo info in GatewayManager.Gateways)
            {
                Console.WriteLine("{0} (serial {1}, version {2}, mode {3}) at {4}",
                    info.Name, info.SerialNumber, info.Version, info.Mode, info.IpAddress);

                GatewayProxy proxy = new GatewayProxy();
                // A failed connection skips only that gateway; the remaining gateways are still
                // queried.
                if (!proxy.ConnectTo(info))
                {
                    Console.WriteLine("  can't connect");
                    continue;
                }
                Console.WriteLine("  host name {0}, DHCP {1}", proxy.GetHostname(), proxy.GetUseDHCP());
                Console.WriteLine("  IP address {0}, subnet mask {1}, default gateway {2}",
                    proxy.GetIPAddress(), proxy.GetSubnetMask(), proxy.GetDefaultGateway());
                Console.WriteLine("  DNS servers {0} and {1}, NTP server {2}",
                    proxy.GetDNSServer(), proxy.GetAltDNSServer(), proxy.GetNTPServer());
                for (int display = 0; display < GatewayDefaults.DisplayCount; display++)
                {
                    Console.WriteLine("  display {0}: id {1}, time zone {2}, UTC offset {3} min",
                        display, proxy.GetId(display), proxy.GetTimezone(display), proxy.GetUTCOffset(display));
                }
                proxy.CloseConnection();
            }
            GatewayManager.Stop();
        }
    }
}
