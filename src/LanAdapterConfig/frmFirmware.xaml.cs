/*
 * Flashes gateway firmware from a hex-text update file, entirely on the UI thread. Pressing commit
 * runs Update, which finds the gateway for the typed IP through GatewayManager and parses the file
 * into frames. It reboots the gateway into update mode unless the gateway already reports
 * "Update". It then erases the flash over UDP port 5194 and sends each frame over UDP port 5195,
 * waiting for a one-byte reply per frame. Every step reports through Log, and a failure in any
 * step ends as an exception that Update catches and shows as an error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO;
using Selsatia.LanGateway;
using Selsatia.Localize;
using LanAdapterConfig;

namespace LanAdapterConfig
{
    public partial class frmFirmware : Window
    {
        /// <summary>
        /// Levels for Log; the value 255 of Error is also accepted as a frame reply byte in
        /// SendFrame.
        /// </summary>
        private const int Info = 0;
        private const int Warning = 1;
        private const int Error = 255;

        public delegate void LogDelegate(int _level, string _message);
        LogDelegate dlgLog;
        GatewayInfo gatewayInfo;

        public frmFirmware(GatewayInfo _gi)
        {
            gatewayInfo = _gi;
            dlgLog = new LogDelegate(Log);
            InitializeComponent();
            Translate();
            Init();
        }
        /// <summary>
        /// Einstellen der Sprachoptionen
        /// </summary>
        private void Translate()
        {
            Title = CTranslate.translate("#fu.FirmwareUpdate");
            lblFile.Content = CTranslate.translate("#fu.lblUpdateFile");
            lblGateway.Content = CTranslate.translate("#fu.lblGatewayName");
            lblLog.Content = CTranslate.translate("#fu.WLanHint");
            btnCancel.Content = CTranslate.translate("#fu.btnCancel");
            btnCommit.Content = CTranslate.translate("#fu.btnFirmwareUpdate");
            btnSelectFile.Content = CTranslate.translate("#fu.btnSelectFile");
        }
        /// <summary>
        /// Initialisierungsfunktion der Dialogbox
        /// </summary>
        private void Init()
        {
            edGatewayName.Text = gatewayInfo.IpAddress.ToString();
        }
        /// <summary>
        /// Informationen zum Gateway
        /// </summary>
        public GatewayInfo GatewayInfo
        {
            get
            {
                return gatewayInfo;
            }
            set
            {
                gatewayInfo = value;
            }
        }


        private void Log(string _log)
        {
            Log(Info, _log);
        }

        /// <summary>
        /// Warning shows yellow, Error red and any other level green. Each call also advances the
        /// bar by one, so the bar counts log steps.
        /// </summary>
        private void Log(int _level, string _message)
        {
            lblLog.Content = _message;
            switch (_level)
            {
                case Warning:
                    lblLog.Foreground = Brushes.LightYellow;
                    break;
                case Error:
                    lblLog.Foreground = Brushes.Red;
                    break;
                default:
                    lblLog.Foreground = Brushes.LimeGreen;
                    break;
            }
            pBar.Value = pBar.Value + 1;
            pBar.Refresh();
        }

        private void ClearLog()
        {
            lblLog.Content = "";
        }

        /// <summary>
        /// Runs the whole update and returns true only if every step finished. Any exception is
        /// logged at Error level, and the bar is set to its maximum either way.
        /// </summary>
        private bool Update()
        {
            bool ret = false;
            try
            {
                string value = edGatewayName.Text;

                // An unparseable text makes FindGateway return GatewayInfo.Invalid without
                // searching, and the check below then reports the bad address.
                GatewayInfo info = FindGateway(value);

                IPAddress ip;
                if (IPAddress.TryParse(value, out ip) == false)
                {
                    throw new Exception("Fehler: ungültige IP-Adresse");
                }
                
                // Searches again and keeps the result in the field that the mode switch reads,
                // while the found check below still uses the first result.
                this.gatewayInfo = FindGateway(value);
                if (info.IsValid == false)
                {
                    throw new Exception("Fehler: Gateway nicht gefunden");
                }

                ClearLog();
                pBar.Foreground = System.Windows.Media.Brushes.Green;
                pBar.Value = pBar.Minimum;
                Log(CTranslate.translate("#fu.FirmwareUpdateStart") + " " + value);
                // Parsing happens before any reboot or erase, so a malformed file aborts before
                // the gateway is touched.
                List<byte[]> frames = ParseUpdateFile(edFile.Text);

                // "Application" and any unknown mode trigger a reboot into update mode; "Update"
                // needs none.
                switch (gatewayInfo.Mode)
                {
                    case "Application":
                        this.gatewayInfo = RebootGateway(gatewayInfo);
                        break;
                    case "Update":
                        Log(CTranslate.translate("#fu.inUpdateMode"));
                        break;
                    default:
                        Log(Warning, string.Format(CTranslate.translate("#fu.unknownMode") + ": {0}", this.gatewayInfo.Mode));
                        this.gatewayInfo = RebootGateway(gatewayInfo);
                        break;
                }
                if (gatewayInfo.IsValid == false)
                {
                    ret = false;
                    throw new Exception(CTranslate.translate("#fu.errorNoGateway"));
                }
                // A gateway that is found but still not in update mode only produces a warning,
                // and the update continues.
                if (gatewayInfo.Mode != "Update")
                {
                    Log(Warning, string.Format(CTranslate.translate("#fu.warningMode") + " (Mode: {0})", gatewayInfo.Mode));
                }

                // Allows three erase attempts: each failure decrements the counter, and the third
                // failure reaches zero and throws.
                int retry = 3;
                while (EraseFlash(value) == false)
                {
                    retry--;
                    if (retry == 0)
                    {
                        ret = false;
                        throw new Exception(CTranslate.translate("#fu.errorEraseFlash"));
                    }
                }
                FlashFirmware(value, frames);

                Log(CTranslate.translate("#fu.success"));
                btnCancel.Content = CTranslate.translate("#fu.btnCancel_2");
                ret = true;
            }
            catch (Exception ex)
            {
                Log(Error, ex.Message);
            }
            finally
            {
                pBar.Value = pBar.Maximum;
            }
            return ret;
        }

        /// <summary>
        /// Asks the gateway through GatewayProxy to restart in update mode, blocks the UI thread
        /// for 12 s, then searches the same IP again. The returned info is Invalid if the gateway
        /// does not reappear.
        /// </summary>
        private GatewayInfo RebootGateway(GatewayInfo info)
        {
            const int rebootWaitTime = 12000;
            Log(CTranslate.translate("#fu.startUpdateMode"));
            GatewayProxy gp = new GatewayProxy();
            gp.ConnectTo(info);
            gp.RebootInUpdateMode();
            Log(string.Format(CTranslate.translate("#fu.waitingReboot") + "({0} ms)", rebootWaitTime));
            Thread.Sleep(rebootWaitTime); // wait for reboot
            return FindGateway(info.IpAddress.ToString());
        }
        
        /// <summary>
        /// Returns a known gateway at once. Otherwise it runs up to three rounds of BeginSearch,
        /// each followed by a 3 s wait and a new lookup, so a missing gateway blocks about 9 s
        /// before Invalid is returned. Text that is not an IP address returns Invalid without
        /// searching.
        /// </summary>
        private GatewayInfo FindGateway(string value)
        {
            Log(CTranslate.translate("#fu.searchGateway"));
            const int searchTryMax = 3;
            const int searchTime = 3000;
            int searchTry = 0;
            IPAddress ip;
            GatewayInfo info = GatewayInfo.Invalid;
            if (IPAddress.TryParse(value, out ip))
            {
                info = GatewayManager.Get(ip);
                while (info.IsValid == false && searchTry < searchTryMax)
                {
                    GatewayManager.BeginSearch();
                    searchTry++;
                    Log(String.Format("{0}. " + CTranslate.translate("#fu.searchAgain"), searchTry));
                    Thread.Sleep(searchTime);
                    info = GatewayManager.Get(ip);
                }
            }
            return info;
        }

        private void FlashFirmware(string ip, List<byte[]> frames)
        {
            Log(string.Format(CTranslate.translate("#fu.transfer") + " ({0} Frames)...", frames.Count));
            const int ServerPort = 5195;

            // Sends the frames in file order over one UDP socket. Each reply wait times out after
            // 2 s, and the socket is closed even when a frame fails.
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.ReceiveTimeout = 2000;
            EndPoint ep = new IPEndPoint(IPAddress.Parse(ip), ServerPort);

            try
            {
                for (int i = 0; i < frames.Count; i++)
                {
                    SendFrame(socket, ep, i, frames[i]);
                }
            }
            finally
            {
                socket.Close();
            }
        }

        /// <summary>
        /// A frame counts as acknowledged only by a single-byte reply of 0x11 or 0xFF; any other
        /// reply is retried. Each frame gets four send attempts, and a timeout or socket error
        /// counts as a failed attempt. The fifth pass throws, which ends FlashFirmware and Update.
        /// </summary>
        private void SendFrame(Socket socket, EndPoint ep, int i, byte[] frame)
        {
            int bytes;
            byte[] buffer = new byte[512];
            int retry = 0;
            do
            {
                retry++;
                if (retry < 5)
                {
                    try
                    {
                        Log(string.Format(CTranslate.translate("#fu.transferFrame") + " #{0}, {1}. " + CTranslate.translate("#fu.Try"), i, retry));
                        socket.SendTo(frame, ep);
                        // ReceiveFrom replaces ep with the sender's endpoint, which a following
                        // retry then sends to.
                        bytes = socket.ReceiveFrom(buffer, ref ep);
                    }
                    catch
                    {
                        bytes = 0;
                    }
                }
                else
                {
                    throw new Exception(string.Format(CTranslate.translate("#fu.frame") + " #{0} " + CTranslate.translate("#fu.noTransfer"), i));
                }
            }
            while (bytes != 1 || (buffer[0] != 0x11 && buffer[0] != Error));
        }

        /// <summary>
        /// Sends a text start command to port 5194, then reads status datagrams until one reports
        /// ready, logging each as a percentage. Each wait may last up to 30 s. Any exception,
        /// including a timeout or a failing EraseStatus.Parse, is logged as a warning and returns
        /// false so that Update can retry.
        /// </summary>
        private bool EraseFlash(string ip)
        {
            bool ret = false;
            Log(CTranslate.translate("#fu.eraseFlash"));
            const int ServerPort = 5194;
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.ReceiveTimeout = 30000;
            byte[] buffer = new byte[1024 + 1];
            try
            {
                EndPoint ep = new IPEndPoint(IPAddress.Parse(ip), ServerPort);
                socket.SendTo(Encoding.ASCII.GetBytes("Update\nTarget: SELSATIA Lan-Gateway\nAction: Start\n\n"), ep);

                Log(CTranslate.translate("#fu.waiting"));
                int bytes;
                EraseStatus status;

                do
                {
                    bytes = socket.ReceiveFrom(buffer, ref ep);
                    status = EraseStatus.Parse(buffer, bytes);
                    Log(string.Format(CTranslate.translate("#fu.erase") + ": {0}%", status.Status));
                }
                while (status.IsReady == false);
                ret = true;
            }
            catch (Exception ex)
            {
                ret = false;
                Log(Warning, string.Format(CTranslate.translate("#fu.warning") + ": {0}", ex.ToString()));
            }
            finally
            {
                socket.Close();
            }
            return ret;
        }

        /// <summary>
        /// The file holds hex digits, two per byte. Each frame is a two-byte big-endian length
        /// followed by that many bytes, and the length bytes stay at the start of the frame. For
        /// example, "0003AABBCC" gives length 3 and the frame 00 03 AA BB CC.
        /// </summary>
        private List<byte[]> ParseUpdateFile(string _file)
        {
            List<byte[]> frames = new List<byte[]>();
            Stream stream = null;
            try
            {
                stream = new FileStream(_file, FileMode.Open, FileAccess.Read);
                while (stream.Position < stream.Length)
                {
                    int i = ReadByte(stream);
                    int j = ReadByte(stream);
                    int length = (i << 8) + j;
                    List<byte> frame = new List<byte>();
                    frame.Add((byte)i);
                    frame.Add((byte)j);
                    for (int n = 0; n < length; n++)
                    {
                        frame.Add(ReadByte(stream));
                    }
                    frames.Add(frame.ToArray());
                }
            }
            finally
            {
                if (stream != null) stream.Close();
            }
            return frames;
        }

        /// <summary>
        /// Reads the high nibble first: "3F" gives (3 &lt;&lt; 4) + 15 = 63.
        /// </summary>
        private byte ReadByte(Stream stream)
        {
            int nh = ReadNibble(stream); // High Nibble
            int nl = ReadNibble(stream); // Low Nibble
            return (byte)((nh << 4) + nl);
        }

        /// <summary>
        /// Accepts the ASCII digits and the letters a–f and A–F. Any other character, including a
        /// line break between frames, throws with its numeric code.
        /// </summary>
        private int ReadNibble(Stream stream)
        {
            // At end of file ReadByte returns -1, which matches no range, so a file that ends
            // inside a frame also throws.
            int c = stream.ReadByte();
            if ((0x30 <= c) && (c <= 0x39)) return c - 0x30;
            if ((0x61 <= c) && (c <= 0x66)) return c - 0x61 + 10;
            if ((0x41 <= c) && (c <= 0x46)) return c - 0x41 + 10;
            throw new Exception(string.Format(CTranslate.translate("#fu.ErrorBadChar") + ": '{0}'", c));
        }

        // Update-File auswählen
        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            // Resetting the bar clears the full bar that a previous update leaves in its finally
            // block.
            pBar.Value = pBar.Minimum;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.FileName = "update";
            dlg.DefaultExt = ".enc";
            dlg.Filter = "Firmware Update(.enc)|*.enc";

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Take the file if the user selected one
            if (result == true)
            {
                edFile.Text = dlg.FileName;
            }
        }

        private void btnCommit_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is disabled while the synchronous update runs and is re-enabled afterwards,
            // whatever the outcome.
            btnCancel.IsEnabled = false;
            if (Update())
            {
                // Wurde OK erfolgreich ohne Error ausgeführt: btnCancel als OK anzeigen
                btnCancel.Content = CTranslate.translate("#fu.OK");
            }
            btnCancel.IsEnabled = true;
        }

        //OK-Button beendet die Dialogbox
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
