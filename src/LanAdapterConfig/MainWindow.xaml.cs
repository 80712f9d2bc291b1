/*
 * Main configuration window for a LAN gateway that drives two displays: index 0 is shown as home
 * and index 1 as remote. Startup runs in a fixed order. The constructor picks the language, loads
 * translations, checks for a network and starts GatewayManager, and then Window_Loaded arms a
 * one-shot timer whose tick runs ChooseGateway. ChooseGateway settles the gatewayInfo field, which
 * every later gateway action reads, and each method here that talks to the gateway opens its own
 * GatewayProxy and closes it in a finally block. The IsChanged flags of both display controls
 * track unsaved edits, are cleared after each load or save, and decide whether closing asks for
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Selsatia.LanGateway;
using System.Diagnostics;
using System.IO;
using LanAdapterConfig.Properties;
using Selsatia.Localize;

namespace LanAdapterConfig
{
	public partial class MainWindow : Window
	{
        /// <summary>
        /// Signature of DisplayMessage, so that it can be passed to Dispatcher.Invoke with the
        /// status text as its only argument.
        /// </summary>
        public delegate void  MessageDelegate(String _msg);
        /// <summary>
        /// Last gateway selection dialog; ChangeGateway replaces it each time it runs.
        /// </summary>
        private FormGateways frmGateways = null;
        /// <summary>
        /// Gateway that the load, save, portal check, reset, network and firmware actions address.
        /// LoadGatewayOptions sets it before it tries to connect, so it names the last gateway
        /// tried, not necessarily one that answered.
        /// </summary>
        private GatewayInfo gatewayInfo;
        FormLanguage frmLanguage = null;
        private MessageDelegate dlgMessage;
        /// <summary>
        /// One-shot timer: Window_Loaded starts it and its first tick stops it, so ChooseGateway
        /// runs once, 500 ms after the window has loaded.
        /// </summary>
        private DispatcherTimer startTimer = null;

        public MainWindow()
		{
            this.dlgMessage = DisplayMessage;
            // The language code must be set before readTransData. Setting it replaces the
            // translation dictionary with an empty one, and the loader keeps only the texts whose
            // lang id matches it, so the reverse order would discard the loaded texts.
            CTranslate._langCode = CheckLanguage();
            CTranslate.readTransData("language.xml");

            startTimer = new DispatcherTimer();
            startTimer.Tick += new EventHandler(onStart);
            startTimer.Interval = new TimeSpan(0,0,0,0,500);
            
            this.InitializeComponent();
            // Only the quick check runs here: it asks whether any network interface is up and
            // sends no ping.
            if (!isNetworkAvailable(false))
            {
                MessageBox.Show(CTranslate.translate("#mw.noNetwork.Text"), tl("#mw.ProductName"));
                // Close does not leave the constructor, so it returns here before the start.
                this.Close();
                return;
            }

            InitializeApplication();
        }

        private void InitializeApplication()
        {
            // Starting it here puts the timer delay and the pause in ChooseGateway between Start
            // and the first read of GatewayManager.Count.
            GatewayManager.Start();
            
            this.gatewayInfo = new GatewayInfo();

            this.Translate();
            this.remoteDisplayControl.OnLoaded = OnDisplayControlLoaded;
		}

        private string tl(string _strg)
        {
            return CTranslate.translate(_strg);
        }

        /// <summary>
        /// Shows the language picker and returns its code even on cancel; only an OK result is
        /// saved to the settings. The change notice appears only when a previous code existed and
        /// differs. CTranslate is not switched here, so the open window keeps its current texts.
        /// </summary>
        private string LanguageDialog(string _code)
        {
            frmLanguage = new FormLanguage(_code);
            frmLanguage.ShowDialog();
            if (frmLanguage.DialogResult.HasValue == true && frmLanguage.DialogResult.GetValueOrDefault() == true)
            {
                WriteLanguageSetting(frmLanguage.GetLanguageCode());
                if(_code != "" && _code != frmLanguage.GetLanguageCode())
                    System.Windows.MessageBox.Show(CTranslate.translate("#mw.changeLanguage.Text"), CTranslate.translate("#mw.changeLanguage.Title"));
            }
            return frmLanguage.GetLanguageCode();
        }

        /// <summary>
        /// The settings value "xx" marks an unset language and opens the picker with an empty code,
        /// so no change notice follows. Any exception while reading settings or showing the dialog
        /// falls back to "de".
        /// </summary>
        private string CheckLanguage()
        {
            try
            {
                if (Settings.Default.language == "xx")
                {
                    return LanguageDialog("");
                }
                else
                    return Settings.Default.language;
            }
            catch
            {
            }
            return "de";
        }


        /// <summary>
        /// A failed save is swallowed, so the setting is kept only in memory for this run.
        /// </summary>
        private void WriteLanguageSetting(string _value)
        {
            try
            {
                Settings.Default.language = _value;
                Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the translated captions once, from InitializeApplication. A key without a
        /// translation appears as the key text itself.
        /// </summary>
        private void Translate()
        {
            Title = tl("#mw.AppName");
            txtProductName.Text = tl("#mw.ProductName");
            miFileHeader.Header = tl("#mw.miFile");
            miChangeGateway.Header = tl("#mw.miChangeGateway");
            miExit.Header = tl("#mw.miExit");
            miSettingsHeader.Header = tl("#mw.miSettings");
            miNetwork.Header = tl("#mw.miNetwork");
            miFirmware.Header = tl("#mw.miFirmware");
            miReset.Header = tl("#mw.miReset");
            miHelpHeader.Header = tl("#mw.miHelpHeader");
            miHelp.Header = tl("#mw.miHelp");
            miLanguage.Header = tl("#mw.miLanguage");
            miInfo.Header = tl("#mw.miInfo");
            btnApply.Content = tl("#mw.Apply");
            tabHome.Header = tl("#mw.HomeDisplay");
            tabRemote.Header = tl("#mw.RemoteDisplay");
        }




		/// <summary>
		/// With false, it only reports whether any network interface is up. With true, it pings an
		/// internet host with a 32-byte buffer and a 1000 ms timeout, and returns true only on a
		/// successful reply.
		/// </summary>
		public bool isNetworkAvailable(bool enhancedVerification)
		{
            if (!enhancedVerification)
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            else
            {
                Ping p = new Ping();
                PingReply r = p.Send("google.de", 1000, new byte[32]);
                if (r.Status == IPStatus.Success)
                {                    
                    return true;
                }
                else
                {
                    return false;
                }
            }
          }

        /// <summary>
        /// Target of dlgMessage; writes the text into the status label.
        /// </summary>
        private void DisplayMessage(String _msg)
        {
            lblStatus.Content = _msg;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        	startTimer.Start();
        }
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so ChooseGateway can show dialogs and close the
        /// window directly.
        /// </summary>
        private void onStart(object sender, EventArgs e)
        {
            startTimer.Stop();
            this.ChooseGateway();
        }

        /// <summary>
        /// Refills the remote display from gateway index 1 only when its Id or city text is still
        /// empty, leaving loaded or edited values alone. A failure only updates the status line,
        /// and the city drop-down is closed in every case.
        /// </summary>
        private void OnDisplayControlLoaded()
        {
            if (remoteDisplayControl.Id == "" || remoteDisplayControl.acbCities.Text == "")
            {
                GatewayProxy gatewayProxy = null;
                try
                {
                    gatewayProxy = new GatewayProxy();
                    if (gatewayProxy.ConnectTo(this.gatewayInfo))
                    {
                        remoteDisplayControl.Id = gatewayProxy.GetId(1);
                        remoteDisplayControl.TimeZone = gatewayProxy.GetTimezone(1);
                        remoteDisplayControl.IsChanged = false;
                    }
                }
                catch
                {
                    lblStatus.Content = CTranslate.translate("#mw.not_connected") + ": " + gatewayInfo.ToString();
                }
                finally
                {
                    if (gatewayProxy != null && gatewayProxy.IsConnected)
                        gatewayProxy.CloseConnection();
                }
            }
            remoteDisplayControl.cbxCities.IsDropDownOpen = false;
        }

        
        /// <summary>
        /// Picks the gateway to work with. With exactly one discovered gateway it tries to load it
        /// up to two times; otherwise, or when both attempts fail, it falls back to the selection
        /// dialog. If that also yields nothing, both IsChanged flags are cleared so Window_Closing
        /// does not ask about unsaved changes, and the window closes.
        /// </summary>
        private void ChooseGateway()
		{
			bool ready = false;
            
            // Invoking at SystemIdle priority from the UI thread lets higher-priority queued work
            // such as rendering run first. Together with Refresh, this makes the waiting text
            // visible before the sleep below blocks the thread.
            lblStatus.Dispatcher.Invoke(DispatcherPriority.SystemIdle, dlgMessage, CTranslate.translate("#mw.Waiting"));
            this.Refresh();
            // Blocks the UI thread for one second before GatewayManager.Count is read.
            Thread.Sleep(1000);
			if (GatewayManager.Count == 1)
				ready = LoadGatewayOptions(GatewayManager.Gateways[0]);
			
            // Second attempt at the same single gateway when the first load failed.
            if (!ready && GatewayManager.Count == 1)
				ready = LoadGatewayOptions(GatewayManager.Gateways[0]);

			if (!ready)
				if (!ChangeGateway()) 
                {
                    this.homeDisplayControl.IsChanged = false;
                    this.remoteDisplayControl.IsChanged = false;
                    System.Windows.MessageBox.Show(tl("#mw.CheckNetwork.Text"), tl("#mw.CheckNetwork.Title"));
                    this.Close();
                }
		}

		/// <summary>
		/// Shows the gateway list. Only an OK result loads the chosen gateway and returns the
		/// result of that load; cancel returns false.
		/// </summary>
		private bool ChangeGateway() 
        {
            frmGateways = new FormGateways();
            frmGateways.Owner = this;
            frmGateways.ShowDialog();
            if (frmGateways.DialogResult.HasValue == true && frmGateways.DialogResult.GetValueOrDefault() == true)
            {
                return LoadGatewayOptions(frmGateways.Gateway);
            }
            return false;
		}


        /// <summary>
        /// Reads the Id and time zone of display 0 into the home control and of display 1 into the
        /// remote control, then clears both IsChanged flags so the loaded values do not count as
        /// edits. Returns true only when the connection succeeded and all reads completed; any
        /// exception shows the not-connected status instead.
        /// </summary>
        private bool LoadGatewayOptions(GatewayInfo _gatewayInfo)
        {
            bool ok = false;
            GatewayProxy gatewayProxy = null;
            gatewayInfo = _gatewayInfo;
            try
            {
                
                gatewayProxy = new GatewayProxy();
                if (gatewayProxy.ConnectTo(gatewayInfo))
                {
                    // Connection established
                    // Get values from Gateway
                    // Display values in Settings-Window
                    lblStatus.Content = CTranslate.translate("#mw.connectTo") + " " + gatewayInfo.Name;
                    homeDisplayControl.Id = gatewayProxy.GetId(0);

                    homeDisplayControl.TimeZone = gatewayProxy.GetTimezone(0);
                    homeDisplayControl.IsChanged = false;

                    remoteDisplayControl.Id = gatewayProxy.GetId(1);
                    remoteDisplayControl.TimeZone = gatewayProxy.GetTimezone(1);
                    remoteDisplayControl.IsChanged = false;
                    ok = true;
                }
                else
                    // Connection failed
                    ok = false;

            }
            catch
            {
                lblStatus.Content = CTranslate.translate("#mw.not_connected") + ": " + gatewayInfo.ToString();
                ok = false;
            }
            finally
            {
                if (gatewayProxy != null && gatewayProxy.IsConnected)
                    gatewayProxy.CloseConnection();
            }
            return ok;
        }

        /// <summary>
        /// Writes the Id, time zone and UTC offset of display 0 and then display 1 from the two
        /// controls. An exception after the home writes leaves home marked unchanged while remote
        /// keeps its flag. A refused connection shows an untranslated message box.
        /// </summary>
        private bool SaveGatewayOptions()
        {
            bool ok;
            GatewayProxy gatewayProxy = null;
            try
            {
                gatewayProxy = new GatewayProxy();
                if (gatewayProxy.ConnectTo(gatewayInfo))
                {
                    gatewayProxy.SetId(0, this.homeDisplayControl.Id);
                    gatewayProxy.SetTimezone(0, this.homeDisplayControl.TimeZone);
                    gatewayProxy.SetUTCOffset(0, this.homeDisplayControl.UtcOffset);
                    homeDisplayControl.IsChanged = false;
                    gatewayProxy.SetId(1, this.remoteDisplayControl.Id);
                    gatewayProxy.SetTimezone(1, this.remoteDisplayControl.TimeZone);
                    gatewayProxy.SetUTCOffset(1, this.remoteDisplayControl.UtcOffset);
                    remoteDisplayControl.IsChanged = false;
                    ok = true;
                }
                else
                {
                    MessageBox.Show("Can not connect Langateway <SaveGatewayOptions>");
                    ok =  false;
                }
            }
            catch
            {
                ok = false;
            }
            finally
            {
                if (gatewayProxy != null && gatewayProxy.IsConnected)
                    gatewayProxy.CloseConnection();
            }
            return ok;
        }

        
        /// <summary>
        /// True only when the gateway connects and reports STATUS_OK for its weather data state; a
        /// refused connection or any exception gives false.
        /// </summary>
        private bool CheckPortalAccess()
        {
            bool ok = false;
            GatewayProxy gatewayProxy = null;
            try
            {
                gatewayProxy = new GatewayProxy();
                if (gatewayProxy.ConnectTo(gatewayInfo))
                {
                    GatewayStatus status = gatewayProxy.WeatherDataState();
                    ok = (status == GatewayStatus.STATUS_OK);
                }
            }
            catch
            {
                ok = false;
            }
            finally
            {
                if (gatewayProxy != null && gatewayProxy.IsConnected)
                    gatewayProxy.CloseConnection();
            }
            return ok;
        }

        /// <summary>
        /// Writes the GatewayDefaults network settings, then the default location, time zone and
        /// UTC offset into each of the DisplayCount displays, and reboots the gateway. Returns true
        /// only if all of this ran without an exception. The proxy is created before the try, so
        /// finally needs no null check. A default address that IPAddress.Parse rejects makes it
        /// throw, which yields false, and nothing after that address is sent.
        /// </summary>
        private bool FactoryReset()
        {
            bool ok;

            GatewayProxy gatewayProxy = new GatewayProxy();
            try
            {

                if (gatewayProxy.ConnectTo(gatewayInfo))
                {

                    gatewayProxy.SetHostname(GatewayDefaults.DeviceName);
                    gatewayProxy.SetIPAddress(IPAddress.Parse(GatewayDefaults.Ip));
                    gatewayProxy.SetSubnetMask(IPAddress.Parse(GatewayDefaults.SubnetMask));
                    gatewayProxy.SetDefaultGateway(IPAddress.Parse(GatewayDefaults.DefaultGateway));
                    gatewayProxy.SetDNSServer(IPAddress.Parse(GatewayDefaults.DnsServer));
                    gatewayProxy.SetAltDNSServer(IPAddress.Parse(GatewayDefaults.AltDnsServer));
                    gatewayProxy.SetNTPServer(GatewayDefaults.NtpServer);
                    gatewayProxy.SetUseDHCP(GatewayDefaults.UseDhcp);
                    for (int index = 0; index < GatewayDefaults.DisplayCount; index++)
                    {
                        gatewayProxy.SetId(index, GatewayDefaults.LocationId);
                        gatewayProxy.SetTimezone(index, GatewayDefaults.TimeZone);
                        gatewayProxy.SetUTCOffset(index, GatewayDefaults.utcOffset);
                    }

                    gatewayProxy.Reboot();
                    ok = true;
                }
                else
                {
                    MessageBox.Show("Can not connect Langateway <FactoryReset>");
                    ok = false;
                }

            }
            catch
            {
                ok = false;
            }
            finally
            {
                if (gatewayProxy.IsConnected)
                    gatewayProxy.CloseConnection();
            }
            return ok;
        }


        /// <summary>
        /// The non-short-circuit | evaluates both flags; the result is true when either display has
        /// unsaved edits.
        /// </summary>
        private bool GetIsChanged()
        {
            return this.homeDisplayControl.IsChanged | this.remoteDisplayControl.IsChanged;
        }

        /// <summary>
        /// Saves only when both controls report valid input. After a successful save it shows the
        /// wait dialog and then runs the portal check. The success message therefore needs both a
        /// completed save and an OK weather data state.
        /// </summary>
        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            if (this.homeDisplayControl.IsValid && this.remoteDisplayControl.IsValid)
            {
                if (SaveGatewayOptions())
                {
                    dialogWait.ShowWait(this, tl("#mw.wait"), tl("#mw.checkPortal"), 6);
                    if (CheckPortalAccess()) 
                        System.Windows.MessageBox.Show(tl("#mw.ApplySuccess.Text"), tl("#mw.ApplySuccess.Title"));
                    else
                        System.Windows.MessageBox.Show(tl("#mw.NoConnectionToPortal.Text"), tl("#mw.NoConnectionToPortal.Title"));
                }                
                else
                    System.Windows.MessageBox.Show(tl("#mw.ApplyError.Text"), tl("#mw.ApplyError.Title"));
            }
            else
            {
                System.Windows.MessageBox.Show(tl("#mw.SelectionNotOkay.Text"), tl("#mw.SelectionNotOkay.Title"));
            }
        }

       /// <summary>
       /// The result is ignored. On cancel the previous values stay shown, while a failed load
       /// still repoints gatewayInfo to the chosen gateway.
       /// </summary>
       private void miChangeGateway_Click(object sender, RoutedEventArgs e)
        {
            ChangeGateway();
        }

        private void miExit_Click(object sender, RoutedEventArgs e)
        {
            Close();   
        }

        /// <summary>
        /// Cancels closing when edits are unsaved and the user does not press OK. ChooseGateway
        /// clears both flags before its own Close, so this prompt is skipped there.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (GetIsChanged() && MessageBox.Show(tl("#mw.UnsavedChanges.Text"), tl("#mw.UnsavedChanges.Title"), MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                e.Cancel = true;
        }

        /// <summary>
        /// Does nothing unless the current gateway is valid. After the network dialog returns OK,
        /// gateway selection runs again from the start, including its one-second pause.
        /// </summary>
        private void miNetwork_Click(object sender, RoutedEventArgs e)
        {
            if (this.gatewayInfo.IsValid)
            {
                frmNetwork frm = new frmNetwork();
                frm.GatewayInfo = this.gatewayInfo;
                frm.Owner = this;
                frm.ShowDialog();
                if (frm.DialogResult.HasValue == true && frm.DialogResult.GetValueOrDefault() == true)
                {
                    ChooseGateway();
                }
            }
        }

        /// <summary>
        /// After a confirmed reset, the status shows the waiting text and gateway selection runs
        /// again, whether or not the reset succeeded.
        /// </summary>
        private void miReset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(tl("#mw.BoxReset.Text"), tl("#mw.BoxReset.Title"), MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                if (FactoryReset())
                    MessageBox.Show(tl("#mw.ResetSuccess.Text"), tl("#mw.ResetSuccess.Title"));
                else
                    MessageBox.Show(tl("#mw.ResetError.Text"), tl("#mw.ResetError.Title"));
                this.lblStatus.Content = CTranslate.translate("#mw.Waiting");
                ChooseGateway();
            }
        }
        private void miAbout_Click(object sender, RoutedEventArgs e)
        {
            frmAbout frm = new frmAbout();
            frm.Owner = this;
            frm.ShowDialog();
        }
        private void miFirmware_Click(object sender, RoutedEventArgs e)
        {
            frmFirmware frm = new frmFirmware(gatewayInfo);
            frm.Owner = this;
            frm.ShowDialog();
        } 
      
        /// <summary>
        /// The translation of "#BDA" gives the manual's file name for the current language. Without
        /// an entry, the key itself is used as the path and the file check fails. If no viewer can
        /// be started, the user may start the translated "#Reader" target instead.
        /// </summary>
        private void miHelp_Click(object sender, RoutedEventArgs e)
        {
            String aboutFile = CTranslate.translate("#BDA");
            if (File.Exists(aboutFile))
            {
                if (!ViewPDF(aboutFile))
                {
                    if (System.Windows.MessageBox.Show(CTranslate.translate("#mw.noPDFViewer.Text"), CTranslate.translate("#mw.noPDFViewer.Title"), MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        Process.Start(CTranslate.translate("#Reader"));
                }
            }
            else            
                System.Windows.MessageBox.Show(CTranslate.translate("#mw.noPDFFile.Text") + " \"" +  CTranslate.translate("#BDA") + "\"", CTranslate.translate("#mw.noPDFFile.Title") );
        }

        private void miLanguage_Click(object sender, RoutedEventArgs e)
        {
            LanguageDialog(LanAdapterConfig.Properties.Settings.Default.language);
        }

        /// <summary>
        /// Finds the program registered for .pdf: the default value of HKEY_CLASSES_ROOT\.pdf gives
        /// a type name, and that type's shell open command gives the command line. Splitting on
        /// quotes picks the first quoted part; for example, "C:\Tools\viewer.exe" "%1" gives
        /// array[1] = C:\Tools\viewer.exe. Returns false when the type or command is missing, the
        /// program path is not quoted, or that file does not exist.
        /// </summary>
        private bool ViewPDF(string _pdf)
        {
            String application = "";
            bool ok = true;
            string[] array = new string[] { "" };
            try
            {
                // Registry.GetValue returns null when the key is missing, so ToString throws and
                // the catch turns that into false.
                application = Microsoft.Win32.Registry.GetValue("HKEY_CLASSES_ROOT\\.pdf", "", "").ToString();
            }
            catch (NullReferenceException)
            {
                ok = false;
            }

            String actionPath = "";
            if (!String.IsNullOrEmpty(application))
                actionPath = Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_CLASSES_ROOT\\" + application + "\\SHELL\\Open\\COMMAND", "", " "));
            if (!String.IsNullOrEmpty(actionPath))
                array = actionPath.Split('"');
            else
                ok = false;
            
            if (ok && array.Length > 1 && System.IO.File.Exists(array[1]))
            {
                Process proc = new Process();
                proc.StartInfo.FileName = array[1];
                proc.StartInfo.WorkingDirectory = "";
                proc.StartInfo.Arguments = "\"" + _pdf + "\"";
                proc.StartInfo.UseShellExecute = true;
                proc.Start();
                proc.Dispose();
                return true;
            } 
            return false;
        }

        /// <summary>
        /// Only shows the wait dialog, the same call btnApply_Click makes before its portal check.
        /// </summary>
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            dialogWait.ShowWait(this, tl("#mw.wait"), tl("#mw.checkPortal"), 6);
        }
    }
}
