// Stand-in for the LAN gateway, the device this project configures, which these machines don't
// have. It answers discovery, the TCP command protocol and the firmware update as shared/DEVICE.md
// describes, from settings it holds in memory, starting from GatewayDefaults, and prints one line
// per request it handles. Arguments, both optional: the address to bind (127.0.0.1) and the TCP
// port (4000).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Selsatia.LanGateway;

namespace LanGateway
{
    public class Device
    {
        public const string SerialNumber = "LG-000001";
        const string Version = "1.0";
        const string Target = "SELSATIA Lan-Gateway";
        const string SearchMessage = "SEARCH\nTarget: " + Target + "\n\n";
        const string EraseMessage = "Update\nTarget: " + Target + "\nAction: Start\n\n";
        const int UdpPort = 5194;
        const int FramePort = 5195;
        const int MaxStringLength = 32;
        const int IdLength = 10;

        private TcpListener listener;
        private UdpClient discovery;
        private UdpClient frames;

        private volatile string mode = "Application";
        private bool useDhcp = GatewayDefaults.UseDhcp;
        // IP address, subnet mask, default gateway, DNS and alternative DNS server, in the order of
        // their commands.
        private IPAddress[] addresses = new IPAddress[] {
            IPAddress.Parse(GatewayDefaults.Ip), IPAddress.Parse(GatewayDefaults.SubnetMask),
            IPAddress.Parse(GatewayDefaults.DefaultGateway), IPAddress.Parse(GatewayDefaults.DnsServer),
            IPAddress.Parse(GatewayDefaults.AltDnsServer) };
        private string hostname = GatewayDefaults.DeviceName;
        private string ntpServer = GatewayDefaults.NtpServer;
        private string[] ids = new string[] { GatewayDefaults.LocationId, GatewayDefaults.LocationId };
        private string[] timeZones = new string[] { GatewayDefaults.TimeZone, GatewayDefaults.TimeZone };
        private int[] utcOffsets = new int[] { GatewayDefaults.utcOffset, GatewayDefaults.utcOffset };
        private List<byte[]> firmware = new List<byte[]>();

        public static void Main(string[] args)
        {
            IPAddress address = args.Length > 0 ? IPAddress.Parse(args[0]) : IPAddress.Loopback;
            Device device = new Device(address, args.Length > 1 ? int.Parse(args[1]) : 4000);
            device.Start();
            Console.WriteLine("LAN gateway {0} on {1}, TCP port {2}", SerialNumber, address, device.TcpPort);
            Thread.Sleep(Timeout.Infinite);
        }

        public Device(IPAddress address, int tcpPort)
        {
            listener = new TcpListener(address, tcpPort);
            discovery = new UdpClient(new IPEndPoint(address, UdpPort));
            frames = new UdpClient(new IPEndPoint(address, FramePort));
        }

        public int TcpPort
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            Run(AcceptLoop);
            Run(DiscoveryLoop);
            Run(FrameLoop);
        }

        private static void Run(ThreadStart loop)
        {
            Thread thread = new Thread(loop);
            thread.IsBackground = true;
            thread.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Run(delegate { Serve(client); });
            }
        }

        private void DiscoveryLoop()
        {
            while (true)
            {
                IPEndPoint sender = null;
                string message;
                try
                {
                    message = Encoding.ASCII.GetString(discovery.Receive(ref sender));
                }
                catch (SocketException)
                {
                    continue;
                }
                if (message == SearchMessage)
                {
                    Send(discovery, sender, string.Format("FOUND\nTARGET: {0}\nSERIAL-NUMBER: {1}\nNAME: {2}\nVERSION: {3}\nTCP-PORT: {4}\nMODE: {5}\n\n",
                        Target, SerialNumber, hostname, Version, TcpPort, mode));
                    Console.WriteLine("SEARCH from {0} -> {1}", sender, mode);
                }
                else if (message == EraseMessage && mode == "Update")
                {
                    // Erasing drops the firmware frames taken so far.
                    lock (firmware)
                    {
                        firmware.Clear();
                    }
                    for (int percent = 0; percent <= 100; percent += 25)
                    {
                        Thread.Sleep(50);
                        Send(discovery, sender, "Status: " + percent);
                    }
                    Console.WriteLine("ERASE from {0} -> Status: 100", sender);
                }
            }
        }

        private void FrameLoop()
        {
            while (true)
            {
                IPEndPoint sender = null;
                byte[] frame;
                try
                {
                    frame = frames.Receive(ref sender);
                }
                catch (SocketException)
                {
                    continue;
                }
                // A frame is taken in mode Update when its length bytes give the length of the rest.
                bool taken = mode == "Update" && frame.Length >= 2 && (frame[0] << 8) + frame[1] == frame.Length - 2;
                int count;
                lock (firmware)
                {
                    if (taken)
                    {
                        firmware.Add(frame);
                    }
                    count = firmware.Count;
                }
                frames.Send(new byte[] { (byte)(taken ? 0x11 : 0xFF) }, 1, sender);
                Console.WriteLine("FRAME of {0} bytes -> {1} ({2} taken)", frame.Length, taken ? "taken" : "refused", count);
            }
        }

        private static void Send(UdpClient client, IPEndPoint to, string message)
        {
            byte[] data = Encoding.ASCII.GetBytes(message);
            client.Send(data, data.Length, to);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    while (Handle(stream))
                    {
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads one command with its arguments and writes the reply. Returns false when the
        /// connection ends: after CLOSE_CONNECTION, a reboot, an unknown command, or a get for a
        /// display that doesn't exist, which has no reply of its type.
        /// </summary>
        private bool Handle(Stream stream)
        {
            int code = stream.ReadByte();
            if (code < 0)
            {
                return false;
            }
            GatewayCommand command = (GatewayCommand)code;
            object reply = GatewayStatus.STATUS_OK;
            int display;
            string text;
            switch (command)
            {
                case GatewayCommand.CLOSE_CONNECTION:
                    break;
                case GatewayCommand.WEATHERDATA_STATE:
                    reply = mode == "Application" ? GatewayStatus.STATUS_OK : GatewayStatus.ERROR_PORTAL;
                    break;
                case GatewayCommand.REBOOT:
                case GatewayCommand.REBOOT_IN_UPDATE_MODE:
                    mode = command == GatewayCommand.REBOOT ? "Application" : "Update";
                    break;
                case GatewayCommand.GET_USE_DHCP:
                    reply = useDhcp;
                    break;
                case GatewayCommand.GET_IP_ADDRESS:
                case GatewayCommand.GET_SUBNET_MASK:
                case GatewayCommand.GET_DEFAULT_GATEWAY:
                case GatewayCommand.GET_DNS_SERVER:
                case GatewayCommand.GET_ALT_DNS_SERVER:
                    reply = addresses[command - GatewayCommand.GET_IP_ADDRESS];
                    break;
                case GatewayCommand.GET_HOSTNAME:
                    reply = hostname;
                    break;
                case GatewayCommand.GET_NTP_SERVER:
                    reply = ntpServer;
                    break;
                case GatewayCommand.SET_USE_DHCP:
                    useDhcp = Read(stream, 1)[0] == 1;
                    break;
                case GatewayCommand.SET_IP_ADDRESS:
                case GatewayCommand.SET_SUBNET_MASK:
                case GatewayCommand.SET_DEFAULT_GATEWAY:
                case GatewayCommand.SET_DNS_SERVER:
                case GatewayCommand.SET_ALT_DNS_SERVER:
                    addresses[command - GatewayCommand.SET_IP_ADDRESS] = new IPAddress(Read(stream, 4));
                    break;
                case GatewayCommand.SET_HOSTNAME:
                    reply = SetString(ref hostname, ReadString(stream));
                    break;
                case GatewayCommand.SET_NTP_SERVER:
                    reply = SetString(ref ntpServer, ReadString(stream));
                    break;
                case GatewayCommand.GET_ID:
                case GatewayCommand.GET_UTC_OFFSET:
                case GatewayCommand.GET_TIMEZONE:
                    display = ReadInt(stream);
                    if (!IsDisplay(display))
                    {
                        reply = null;
                    }
                    else if (command == GatewayCommand.GET_UTC_OFFSET)
                    {
                        reply = utcOffsets[display];
                    }
                    else
                    {
                        reply = command == GatewayCommand.GET_ID ? ids[display] : timeZones[display];
                    }
                    break;
                case GatewayCommand.SET_ID:
                    display = ReadInt(stream);
                    text = ReadString(stream);
                    if (!IsDisplay(display))
                    {
                        reply = GatewayStatus.ERROR_INV_DISPLAY;
                    }
                    else if (text.Length != IdLength)
                    {
                        reply = GatewayStatus.ERROR_INV_ID;
                    }
                    else
                    {
                        ids[display] = text;
                    }
                    break;
                case GatewayCommand.SET_UTC_OFFSET:
                    display = ReadInt(stream);
                    int offset = ReadInt(stream);
                    if (!IsDisplay(display))
                    {
                        reply = GatewayStatus.ERROR_INV_DISPLAY;
                    }
                    else
                    {
                        utcOffsets[display] = offset;
                    }
                    break;
                case GatewayCommand.SET_TIMEZONE:
                    display = ReadInt(stream);
                    text = ReadString(stream);
                    reply = IsDisplay(display) ? SetString(ref timeZones[display], text) : GatewayStatus.ERROR_INV_DISPLAY;
                    break;
                default:
                    reply = null;
                    break;
            }
            if (reply != null)
            {
                Write(stream, reply);
            }
            Console.WriteLine("{0} -> {1}", command, reply ?? "connection closed");
            return reply != null && command != GatewayCommand.CLOSE_CONNECTION
                && command != GatewayCommand.REBOOT && command != GatewayCommand.REBOOT_IN_UPDATE_MODE;
        }

        private static bool IsDisplay(int display)
        {
            return display == 0 || display == 1;
        }

        private static GatewayStatus SetString(ref string field, string value)
        {
            if (value.Length == 0 || value.Length > MaxStringLength)
            {
                return GatewayStatus.ERROR_INV_STRING;
            }
            field = value;
            return GatewayStatus.STATUS_OK;
        }

        private static byte[] Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int read = stream.ReadByte();
                if (read < 0)
                {
                    throw new IOException("connection closed");
                }
                buffer[i] = (byte)read;
            }
            return buffer;
        }

        private static int ReadInt(Stream stream)
        {
            byte[] buffer = Read(stream, 2);
            return (short)((buffer[0] << 8) + buffer[1]);
        }

        private static string ReadString(Stream stream)
        {
            return Encoding.ASCII.GetString(Read(stream, Read(stream, 1)[0]));
        }

        private static void Write(Stream stream, object reply)
        {
            byte[] data;
            if (reply is GatewayStatus)
            {
                data = new byte[] { (byte)(GatewayStatus)reply };
            }
            else if (reply is bool)
            {
                data = new byte[] { (byte)((bool)reply ? 1 : 0) };
            }
            else if (reply is int)
            {
                data = new byte[] { (byte)((int)reply >> 8), (byte)(int)reply };
            }
            else if (reply is IPAddress)
            {
                data = ((IPAddress)reply).GetAddressBytes();
            }
            else
            {
                byte[] text = Encoding.ASCII.GetBytes((string)reply);
                data = new byte[text.Length + 1];
                data[0] = (byte)text.Length;
                text.CopyTo(data, 1);
            }
            stream.Write(data, 0, data.Length);
        }
    }
}
