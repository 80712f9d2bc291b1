/*
 * GatewayInfo turns a gateway's text discovery reply into a read-only description, with one shared
 * invalid instance for failures. GatewayProxy speaks a binary request/reply protocol over TCP with
 * such a gateway. Each public command goes through RunCommand, which writes a one-byte command
 * code and then its arguments in order. Bools are one byte, ints two big-endian bytes, strings a
 * one-byte length plus ASCII, and IPs their raw address bytes. It then reads one typed reply
 * through a ReadDelegate. ConnectTo must succeed first, because commands use the stream it opens.
 * Any failure inside a command closes the connection and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace Selsatia.LanGateway
{
    /// <summary>
    /// Fields are filled only by Parse. Consumers get them through read-only properties.
    /// </summary>
    public class GatewayInfo
    {
        /// <summary>
        /// Lazily created by GetInvalidGatewayInfo and shared by every caller of Invalid.
        /// </summary>
        private static GatewayInfo invalid;

        /// <summary>
        /// Marks the instance valid even though every field is still null or zero. Only Parse fills
        /// them in.
        /// </summary>
        public GatewayInfo()
        {
            this.isValid = true;
        }

        /// <summary>
        /// Returns the same instance on each call, so failed parses and empty selections all refer
        /// to one object whose IsValid is false.
        /// </summary>
        public static GatewayInfo Invalid
        {
            get { return GetInvalidGatewayInfo(); }
        }

        public string Name
        {
            get { return name; }
        }

        public bool IsValid
        {
            get { return isValid; }
        }

        public string SerialNumber
        {
            get { return serialNumber; }
        }

        public string Version
        {
            get { return version; }
        }

        public IPAddress IpAddress
        {
            get { return ipaddress; }
        }

        public int TcpPort
        {
            get { return tcpPort; }
        }

        public string Mode
        {
            get { return mode; }
        }

        /// <summary>
        /// Example reply: "FOUND\nTARGET: SELSATIA Lan-Gateway\nSERIAL-NUMBER: …\nNAME: …\nVERSION:
        /// …\nTCP-PORT: 4000\n\n". Keys are matched without regard to case and values are trimmed.
        /// If a key repeats, the last one wins. MODE is optional and defaults to "Application".
        /// </summary>
        public static GatewayInfo Parse(IPAddress ipaddress, string message)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();
            // Splits on '\n' only. The blank line ending a reply yields empty strings, which the
            // colon check below skips.
            string[] resultLines = message.Split(new char[] { '\n' });
            int index;
            string key, value;
            foreach (string line in resultLines)
            {
                index = line.IndexOf(':');
                // index > 0 skips lines without a colon, such as "FOUND" and empty lines, and
                // lines starting with a colon. Splitting at the first colon keeps later colons
                // inside the value.
                if (index > 0)
                {
                    key = line.Substring(0, index).Trim().ToUpper();
                    value = line.Substring(index + 1).Trim();

                    results[key] = value;
                }
            }

            GatewayInfo gatewayInfo;
            int port;

            // The reply is accepted only when all of these hold: it starts with "FOUND\n" and ends
            // with a blank line, and all five required keys are present. TARGET must equal
            // "SELSATIA Lan-Gateway" exactly, case-sensitive though keys are not, and TCP-PORT
            // must parse as an int. The sample in the summary yields TcpPort 4000. Replies using
            // "\r\n" fail the frame checks, even though Trim would clean their values.
            if (message.StartsWith("FOUND\n") &&
                message.EndsWith("\n\n") &&
                results.ContainsKey("TARGET") &&
                results.ContainsKey("SERIAL-NUMBER") &&
                results.ContainsKey("NAME") &&
                results.ContainsKey("VERSION") &&
                results.ContainsKey("TCP-PORT") &&
                (results["TARGET"] == "SELSATIA Lan-Gateway") &&
                int.TryParse(results["TCP-PORT"], out port))
            {

                gatewayInfo = new GatewayInfo();

                gatewayInfo.ipaddress = ipaddress;
                gatewayInfo.serialNumber = results["SERIAL-NUMBER"];
                gatewayInfo.name = results["NAME"];
                gatewayInfo.version = results["VERSION"];
                gatewayInfo.tcpPort = port;
                gatewayInfo.mode = results.ContainsKey("MODE") ? results["MODE"] : "Application";
            }
            else
            {
                // Rejected replies return the shared Invalid instance, never null.
                gatewayInfo = Invalid;
            }

            return gatewayInfo;
        }

        public override string ToString()
        {
            // Identifies the gateway by serial number. This is null for the invalid instance.
            return serialNumber;
        }

        private bool isValid;

        private static GatewayInfo GetInvalidGatewayInfo()
        {
            // Creation happens inside the lock, so concurrent first calls still produce a single
            // shared instance.
            lock (typeof(GatewayInfo))
            {
                if (invalid == null)
                {
                    invalid = CreateInvalidGatewayInfo();
                }

                return invalid;
            }
        }

        private static GatewayInfo CreateInvalidGatewayInfo()
        {
            // The object initializer runs after the public constructor sets isValid to true, so
            // the result ends up invalid.
            return new GatewayInfo()
            {
                isValid = false
            };
        }

        private string name;
        private string serialNumber;
        private string version;
        private IPAddress ipaddress;
        private int tcpPort;
        private string mode;
    }

    public class GatewayProxy
    {
        /// <summary>
        /// Reads one reply from the stream and returns it boxed. Each public command casts it to
        /// its own result type.
        /// </summary>
        private delegate object ReadDelegate();

        /// <summary>
        /// Milliseconds for both send and receive. A blocking read waits at most 10 s before the
        /// stream throws.
        /// </summary>
        private const int Timeout = 10000;

        public GatewayProxy()
        {
            // The client starts unconnected, and tcpStream stays null until ConnectTo succeeds.
            tcpClient = CreateTcpClient();

            // Delegates are built once here instead of on every command.
            readGatewayStatus = this.ReadGatewayStatus;
            readBool = this.ReadBool;
            readInt = this.ReadInt;
            readString = this.ReadString;
            readIP = this.ReadIP;
        }

        public bool IsConnected
        {
            // Reflects the socket state as of its last I/O operation, not a live check.
            get { return tcpClient.Connected; }
        }

        public bool ConnectTo(GatewayInfo info)
        {
            // GatewayInfo.Invalid has a null IpAddress. An invalid entry therefore returns false
            // without touching the current connection.
            if (info.IpAddress == null)
            {
                return false;
            }

            return this.ConnectTo(info.IpAddress.ToString(), info.TcpPort);
        }

        // Einen Lan-Gateway anhand des Hostname/IP-Adresse und Tcp-Port zuweisen
        public bool ConnectTo(string hostname, int port)
        {
            // Locking the proxy keeps two ConnectTo calls from closing and replacing tcpClient at
            // the same time. Commands do not take this lock.
            lock (this)
            {
                try
                {
                    // An open connection is ended with CLOSE_CONNECTION first. That call maps its
                    // errors to a status instead of throwing, and it closes the old client.
                    if (tcpClient.Connected)
                    {
                        this.CloseConnection();
                    }

                    // A closed TcpClient can't connect again, so each connect gets a new one.
                    tcpClient = CreateTcpClient();
                    // Any failure to resolve the host or connect lands in the catch below and
                    // returns false.
                    tcpClient.Connect(hostname, port);
                    tcpStream = tcpClient.GetStream();
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        // Schließt die Verbindung mit dem LAN Gateway und gibt die letzte `Gateway Status`-Information des LAN Gateways zurück. 
        public GatewayStatus CloseConnection()
        {
            try
            {
                // Sends CLOSE_CONNECTION and reads the status byte. Any failure is reported as
                // ERROR_TIMEOUT, and the finally block closes the socket either way.
                return (GatewayStatus)RunCommand(GatewayCommand.CLOSE_CONNECTION, null, readGatewayStatus);
            }
            catch
            {
                return GatewayStatus.ERROR_TIMEOUT;
            }
            finally
            {
                Close();
            }
        }

        // Frage den Status des Wetter Datensatzes ab
        public GatewayStatus WeatherDataState()
        {
            try
            {
                // Same error mapping as CloseConnection, but a successful call leaves the
                // connection open.
                return (GatewayStatus)RunCommand(GatewayCommand.WEATHERDATA_STATE, null, readGatewayStatus);
            }
            catch
            {
                return GatewayStatus.ERROR_TIMEOUT;
            }
        }


        // Angeforderter Neustart
        public GatewayStatus Reboot()
        {
            // Unlike CloseConnection, errors propagate here, with the connection already closed by
            // RunCommand. On success the socket is closed after the status byte is read.
            GatewayStatus result = (GatewayStatus)RunCommand(GatewayCommand.REBOOT, null, readGatewayStatus);

            Close();

            return result;
        }

        // Angeforderter Neustart im Update-Modus
        public GatewayStatus RebootInUpdateMode()
        {
            GatewayStatus result = (GatewayStatus)RunCommand( GatewayCommand.REBOOT_IN_UPDATE_MODE, null, readGatewayStatus);

            Close();

            return result;
        }


        // Ist DHCP eingeschaltet?
        public bool GetUseDHCP()
        {
            // The query commands send no arguments and cast the single reply. An I/O failure
            // throws after RunCommand has closed the connection.
            return (bool)RunCommand(GatewayCommand.GET_USE_DHCP, null, readBool);
        }

        // Frage die IP Adresse ab
        public IPAddress GetIPAddress()
        {
            return (IPAddress)RunCommand(GatewayCommand.GET_IP_ADDRESS, null, readIP);
        }

        // Frage die Subnetmask ab.
        public IPAddress GetSubnetMask()
        {
            return (IPAddress)RunCommand(GatewayCommand.GET_SUBNET_MASK, null, readIP);
        }

        // Frage das Standart Gateway ab.
        public IPAddress GetDefaultGateway()
        {
            return (IPAddress)RunCommand(GatewayCommand.GET_DEFAULT_GATEWAY, null, readIP);
        }

        // Frage den primären DNS Server ab.
        public IPAddress GetDNSServer()
        {
            return (IPAddress)RunCommand(GatewayCommand.GET_DNS_SERVER, null, readIP);
        }

        // Frage den sekundären DNS Server ab.
        public IPAddress GetAltDNSServer()
        {
            return (IPAddress)RunCommand(GatewayCommand.GET_ALT_DNS_SERVER, null, readIP);
        }

        // Frage den Hostname ab.
        public string GetHostname()
        {
            return (string)RunCommand(GatewayCommand.GET_HOSTNAME, null,readString);
        }

        // Frage den NTP Server ab.
        public string GetNTPServer()
        {
            return (string)RunCommand(GatewayCommand.GET_NTP_SERVER, null, readString);
        }


        // Schalte DHCP ein bzw. aus.
        public GatewayStatus SetUseDHCP(bool useDHCP)
        {
            // The set commands send their value after the command byte and read back one status
            // byte.
            return (GatewayStatus)RunCommand(GatewayCommand.SET_USE_DHCP, new object[] { useDHCP }, readGatewayStatus);
        }

        // Setze die IP Adresse
        public GatewayStatus SetIPAddress(IPAddress ip)
        {
            // WriteIP sends the address bytes as returned by GetAddressBytes, four for an IPv4
            // address.
            return (GatewayStatus)RunCommand(GatewayCommand.SET_IP_ADDRESS, new object[] { ip }, readGatewayStatus);
        }

        // Setze die subnet Mask
        public GatewayStatus SetSubnetMask(IPAddress subnetMask)
        {
            return (GatewayStatus)RunCommand(GatewayCommand.SET_SUBNET_MASK, new object[] { subnetMask }, readGatewayStatus);
        }

        // Setze das Standart Gateway.
        public GatewayStatus SetDefaultGateway(IPAddress defaultGateway)
        {
            return (GatewayStatus)RunCommand(GatewayCommand.SET_DEFAULT_GATEWAY, new object[] { defaultGateway }, readGatewayStatus);
        }

        // Setze den primären DNS Server.
        public GatewayStatus SetDNSServer(IPAddress dnsServer)
        {
            return (GatewayStatus)RunCommand(GatewayCommand.SET_DNS_SERVER, new object[] { dnsServer }, readGatewayStatus);
        }

        // Setze den sekundären DNS Server.
        public GatewayStatus SetAltDNSServer(IPAddress altDnsServer)
        {
            return (GatewayStatus)RunCommand(GatewayCommand.SET_ALT_DNS_SERVER, new object[] { altDnsServer }, readGatewayStatus);
        }

        // Setzt den Hostname. 
        public GatewayStatus SetHostname(string hostname)
        {
            // The hostname goes out as a one-byte length followed by ASCII bytes, so the prefix
            // can express 0..255 characters.
            return (GatewayStatus)RunCommand(GatewayCommand.SET_HOSTNAME, new object[] { hostname }, readGatewayStatus);
        }

        public GatewayStatus SetNTPServer(string ntpServer)
        {
            return (GatewayStatus)RunCommand(GatewayCommand.SET_NTP_SERVER, new object[] { ntpServer }, readGatewayStatus);
        }


        // Frage des LAN Gateway nach der Id
        public string GetId(int displayId)
        {
            // displayId is sent as two big-endian bytes: 3 becomes 0x00 0x03.
            return (string)RunCommand(GatewayCommand.GET_ID, new object[] {displayId}, readString);
        }

        // Frage des LAN Gateway nach dem UTCOffset
        public int GetUTCOffset(int displayId)
        {
            // The reply is a signed 16-bit value, sign-extended by ReadInt.
            return (int)RunCommand(GatewayCommand.GET_UTC_OFFSET, new object[] { displayId }, readInt);
        }

        // Frage des LAN Gateway nach dem Timezone
        public string GetTimezone(int displayId)
        {
            return (string)RunCommand(GatewayCommand.GET_TIMEZONE, new object[] { displayId }, readString);
        }


        // Setzt die Id im LAN Gateway
        public GatewayStatus SetId(int displayId, string id)
        {
            return (GatewayStatus)RunCommand(GatewayCommand.SET_ID, new object[] {displayId, id}, readGatewayStatus);
        }

        // Setzt den UTCOffset im LAN Gateway
        public GatewayStatus SetUTCOffset(int displayId, int offset)
        {
            // A negative offset survives the round trip. -60 is written as 0xFF 0xC4, and ReadInt
            // turns 0xFFC4 back into -60.
            return (GatewayStatus)RunCommand(GatewayCommand.SET_UTC_OFFSET, new object[] { displayId, offset }, readGatewayStatus);
        }

        // Setzt die Timezone im LAN Gateway
        public GatewayStatus SetTimezone(int displayId, string timezone)
        {
            return (GatewayStatus)RunCommand(GatewayCommand.SET_TIMEZONE, new object[] { displayId, timezone }, readGatewayStatus);
        }


        private static TcpClient CreateTcpClient()
        {
            // Every client gets the same 10 s send and receive timeouts.
            TcpClient client = new TcpClient();
            client.ReceiveTimeout = Timeout;
            client.SendTimeout = Timeout;
            return client;
        }

        // Schließt Netzwerk Verbindung
        private void Close()
        {
            // Closing the client also releases its stream. Setting tcpStream to null marks the
            // proxy as disconnected.
            tcpClient.Close();
            tcpStream = null;
        }

        private object RunCommand(GatewayCommand command, object[] args, ReadDelegate result)
        {
            try
            {
                // The whole exchange is strictly sequential: command byte, arguments, then a
                // blocking read of the reply.
                tcpStream.Flush();
                WriteCommand(command);
                WriteArgs(args);

                return result();
            }
            catch (Exception e)
            {
                // Any failure, including a timeout, an early close or an unsupported argument,
                // closes the connection before rethrowing, so a half-finished exchange can't
                // desynchronise later commands.
                this.Close();
                throw e;
            }
        }

        // schreibe ein Command in den Stream
        private void WriteCommand(GatewayCommand command)
        {
            // Only the low 8 bits of the command value are sent.
            tcpStream.WriteByte((byte)command);
        }

        // schreibe die Argumente für ein Command in den Stream
        private void WriteArgs(object[] args)
        {
            // A null array means the command has no payload.
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    WriteArg(args[i]);
                }
            }
        }

        // schreibe in das Command
        private void WriteArg(object value)
        {
            // Arguments go out in array order. An unsupported type throws after the command byte
            // and earlier arguments are written, and RunCommand then closes the connection. A null
            // argument matches no branch and throws at value.GetType(), with the same result.
            if (value is bool)
            {
                WriteBool((bool)value);
            }        
            else if (value is int)
            {
                WriteInt((int)value);
            }
            else if (value is string)
            {
                WriteString((string)value);
            }
            else if (value is IPAddress)
            {
                WriteIP((IPAddress)value);
            }
            else
            {
                throw new Exception("unsupported value type: " + value.GetType().ToString());
            }
        }

        // fügt ein Bool an das Command an. Max. 1 Byte
        private void WriteBool(bool value)
        {
            // Written as 1 or 0.
            tcpStream.WriteByte((byte)(value ? 1: 0));
        }

        // fügt einen Int an das Command an. Max. 2 Bytes
        private void WriteInt(int value)
        {
            // Only the low 16 bits are sent, high byte first. 70000 (0x11170) goes out as 0x11
            // 0x70, which reads back as 4464.
            byte high = (byte)((value & 0xFF00) >> 8);
            byte low = (byte)(value & 0xFF);

            tcpStream.WriteByte(high);
            tcpStream.WriteByte(low);
        }

        // fügt einen String mit vorangestellter Länge (1 Byte) an das Command an
        private void WriteString(string value)
        {
            // Encoding.ASCII replaces characters outside ASCII with '?', so one byte is sent per
            // character.
            byte[] buffer = Encoding.ASCII.GetBytes(value);

            tcpStream.WriteByte((byte) buffer.Length);
            for (int i = 0; i < buffer.Length; i++)
            {
                tcpStream.WriteByte(buffer[i]);
            }
        }

        // fügt eine IPv4 Adresse in das Command
        private void WriteIP(IPAddress value)
        {
            // Address bytes are written in network order as returned by GetAddressBytes.
            byte[] buffer = value.GetAddressBytes();
            for (int i = 0; i < buffer.Length; i++)
            {
                tcpStream.WriteByte(buffer[i]);
            }
        }      

        private object ReadGatewayStatus()
        {
            // The status byte is cast to the enum unchecked. Codes without a name pass through as
            // plain numeric values.
            return (GatewayStatus)ReadByte();
        }

        // ließt einen Bool vom Stream
        private object ReadBool()
        {
            // Only 0x01 is true; every other byte reads as false.
            return (ReadByte() == 0x01);
        }

        // ließt einen Int vom Stream
        private object ReadInt()
        {
            int value;
            byte high, low;

            high = (byte)ReadByte();
            low = (byte)ReadByte();

            // Big-endian 16-bit value. Results above 32767 are sign-extended, so 0xFFFF becomes -1
            // and 0x8000 becomes -32768.
            value = (high << 8) + low;

            if (value > short.MaxValue)
            {
                value = value | unchecked((int)0xFFFF0000);
            }

            return value;
        }

        // ließt einen String vom Stream
        private string ReadString()
        {
            List<byte> list = new List<byte>();

            // A length byte of 0 returns an empty string without further reads.
            int length = ReadByte();
            for (int i = 0; i < length; i++)
            {
                list.Add(ReadByte());
            }

            return Encoding.ASCII.GetString(list.ToArray());
        }

        // ließt eine IPv4 Adresse aus vom Stream
        private IPAddress ReadIP()
        {
            return IPAddress.Parse(
                new StringBuilder()
                .Append(ReadByte().ToString()).Append('.')
                .Append(ReadByte().ToString()).Append('.')
                .Append(ReadByte().ToString()).Append('.')
                .Append(ReadByte().ToString()).ToString());
        }

        // ließt ein Byte vom Stream
        private byte ReadByte()
        {
            int read = tcpStream.ReadByte();
            // ReadByte returns -1 when the peer has closed the stream. That case throws here, and
            // RunCommand closes the connection.
            if (0 <= read)
            {
                return (byte)read;
            }
            else
            {
                throw new Exception("connection closed");
            }
        }


        /// <summary>
        /// Replaced on every ConnectTo. tcpStream is null before the first connect and after Close.
        /// </summary>
        private TcpClient tcpClient;
        private NetworkStream tcpStream;
        private ReadDelegate readGatewayStatus;
        private ReadDelegate readBool;
        private ReadDelegate readInt;
        private ReadDelegate readString;
        private ReadDelegate readIP;
    }
}
