/*
 * Lets the user view and edit a LAN gateway's network settings through a GatewayProxy. On load,
 * the fields are filled from the gateway named by GatewayInfo, so GatewayInfo must be set before
 * the window is shown; a failure closes the dialog with false. Commit and OK validate the fields,
 * send them all over one connection and offer a reboot through frmReboot. The GatewayInfo that
 * frmReboot returns replaces the current one.
 */
using System.Windows;
using Selsatia.LanGateway;
using Selsatia.Localize;

namespace LanAdapterConfig
{
	/// <summary>
	/// This controller is responsible for the network settings 
	/// </summary>
	public partial class frmNetwork : Window
	{
		/// <summary>
		/// Maximum ASCII byte count allowed for the NTP server text.
		/// </summary>
		const int MaxStringLength = 32;
		GatewayInfo gatewayInfo;
		/// <summary>
		/// Set by the ValueChanged handlers and cleared after loading; when false, OK closes
		/// without validating or sending anything.
		/// </summary>
		bool isChanged;
		
		public frmNetwork()
		{
			this.InitializeComponent();
			Translate();
		}
		
		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			LoadConfiguration();
		}

		public GatewayInfo GatewayInfo
		{
			get { return gatewayInfo; }
			set { gatewayInfo = value; }
		}

		void Translate()
		{
			Title = CTranslate.translate("#ne.Title");
			
			lblNetwork.Content = CTranslate.translate("#ne.lblbNetwork");
			lblGatewayName.Content = CTranslate.translate("#ne.lblGatewayName");
			lblIPAddress.Content = CTranslate.translate("#ne.lblIPAddress");
			lblSubnetmask.Content = CTranslate.translate("#ne.lblSubnetmask");
			lblDefaultGateway.Content = CTranslate.translate("#ne.lblDefaultGateway");
			lblFirstDNS.Content = CTranslate.translate("#ne.lblFirstDNS");
			lblSecondDNS.Content = CTranslate.translate("#ne.lblSecondDNS");
			lblNtpServer.Content = CTranslate.translate("#ne.lblNtpServer");
			cbxUseDHCP.Content = CTranslate.translate("#ne.cbxUseDHCP");
			
			btnOK.Content = CTranslate.translate("#ne.btnOK");
			btnCancel.Content = CTranslate.translate("#ne.btnCancel");
			btnCommit.Content = CTranslate.translate("#ne.btnCommit");
		}

		/// <summary>
		/// Reads all settings over one connection. A refused connection or any exception closes the
		/// dialog with false, and the finally block closes the connection either way. isChanged is
		/// reset last because filling the text boxes can raise TextChanged.
		/// </summary>
		void LoadConfiguration()
		{
			var gateway = new GatewayProxy();
			try {
				if (gateway.ConnectTo(gatewayInfo)) {
					edGatewayName.Text = gateway.GetHostname();
					edIPAddress.Text = gateway.GetIPAddress().ToString();
					edSubnetmask.Text = gateway.GetSubnetMask().ToString();
					edDefaultGateway.Text = gateway.GetDefaultGateway().ToString();
					edFirstDNS.Text = gateway.GetDNSServer().ToString();
					edSecondDNS.Text = gateway.GetAltDNSServer().ToString();
					edNtpServer.Text = gateway.GetNTPServer();
					cbxUseDHCP.IsChecked = gateway.GetUseDHCP();
					
					isChanged = false;
				}
				else {
					DialogResult = false;
				}
			}
			catch {
				DialogResult = false;
			}
			finally {
				if (gateway.IsConnected) {
					gateway.CloseConnection();
				}
			}
		}
		
		/// <summary>
		/// Returns true only if every setter runs. IPAddress.Parse throws on malformed text, and
		/// the catch reports this with the localized error. Setters before the failing one have
		/// already been called.
		/// </summary>
		bool SendConfiguration()
		{
			var gateway = new GatewayProxy();
			try {
				if (gateway.ConnectTo(gatewayInfo)) {
					gateway.SetHostname(edGatewayName.Text);
					gateway.SetIPAddress(System.Net.IPAddress.Parse(edIPAddress.Text));
					gateway.SetSubnetMask(System.Net.IPAddress.Parse(edSubnetmask.Text));
					gateway.SetDefaultGateway(System.Net.IPAddress.Parse(edDefaultGateway.Text));
					gateway.SetDNSServer(System.Net.IPAddress.Parse(edFirstDNS.Text));
					gateway.SetAltDNSServer(System.Net.IPAddress.Parse(edSecondDNS.Text));
					gateway.SetNTPServer(edNtpServer.Text);
					gateway.SetUseDHCP(cbxUseDHCP.IsChecked.Value);
					
					return true;
				}
				else {
					MessageBox.Show("Can not connect Langateway <SendConfiguration>");
					return false;
				}
			}
			catch {
				MessageBox.Show(CTranslate.translate("#ne.SendConfigurationError.Text"),
				                CTranslate.translate("#ne.SendConfigurationError.Title"));
				return false;
			}
			finally {
				if (gateway.IsConnected) {
					gateway.CloseConnection();
				}
			}
		}
		
		/// <summary>
		/// Stops at the first bad field, because Assert shows its message and then throws. The
		/// catch turns that into false, so the user sees one error at a time.
		/// </summary>
		bool ValidateInput()
		{
			try {
				Assert(Check_RFC953(edGatewayName.Text), CTranslate.translate("#ne.ValidationError.DeviceName"));
				System.Net.IPAddress address;
				Assert(System.Net.IPAddress.TryParse(edIPAddress.Text, out address), CTranslate.translate("#ne.ValidationError.IPAddress"));
				Assert(System.Net.IPAddress.TryParse(edSubnetmask.Text, out address), CTranslate.translate("#ne.ValidationError.SubnetMask"));
				Assert(System.Net.IPAddress.TryParse(edDefaultGateway.Text, out address), CTranslate.translate("#ne.ValidationError.DefaultGateway"));
				Assert(System.Net.IPAddress.TryParse(edFirstDNS.Text, out address), CTranslate.translate("#ne.ValidationError.DnsServer"));
				Assert(System.Net.IPAddress.TryParse(edSecondDNS.Text, out address), CTranslate.translate("#ne.ValidationError.AltDnsServer"));
				Assert(GetStringLength(edNtpServer.Text) <= MaxStringLength, CTranslate.translate("#ne.ValidationError.NtpServer"));
				
				return true;
			}
			catch {
				return false;
			}
		}
		
		void Assert(bool condition, string message)
		{
			if (!condition) {
				MessageBox.Show(message, CTranslate.translate("#ne.ValidationError.Title"));
				throw new System.Exception("Assertion failed");
			}
		}
		
		/// <summary>
		/// ASCII encoding gives one byte per character for ordinary text, so this serves as a
		/// length.
		/// </summary>
		int GetStringLength(string value)
		{
			return System.Text.Encoding.ASCII.GetByteCount(value);
		}

		
		/// <summary>
		/// Accepts 2 to 24 characters made of ASCII letters, digits, '.' and '-'. The name must not
		/// start with a digit, '.' or '-' and must not end in '.' or '-'. For example, "gw-01"
		/// passes, while "1gw" and "gw-" fail. Input shorter than two characters returns false
		/// before _strg[0] is read.
		/// </summary>
		bool Check_RFC953(string _strg) 
		{ 
			if (GetStringLength(_strg) > 24)         // Maximum 24 Zeichen 
				return false; 
			if (GetStringLength(_strg) <= 1)         // Minimum 2-Zeichen  
				return false; 

			// Buchstaben, Ziffern, Bindestrich, Punkt 
			string Erlaubte = "0123456789ABCDEFGHIJKLMNOPQRSTUV"+ 
			    "WXYZabcdefghijklmnopqrstuvwxyz.-"; 

			foreach (char c in _strg)                 // Überprüfung 
				if (Erlaubte.IndexOf(c) < 0) 
					return false; 

			Erlaubte = "0123456789.-";         // Einschraenkung aufg. 
			if (Erlaubte.IndexOf(_strg[0]) >= 0) 
				return false; 

			if ((".-").IndexOf(_strg[_strg.Length - 1]) >= 0) 
				return false; 

			return true; 
		} 

		
		/// <summary>
		/// Returns true only when the send succeeded, the user chose Yes and the reboot dialog
		/// returned true; declining the reboot also gives false.
		/// </summary>
		bool Apply()
		{
			bool retVal = false;
			
			// Only a successful send leads to the reboot question, and the translated prompt has
			// each literal backslash-n replaced by a line break.
			if (SendConfiguration())
			{
				// ask for rebooting the gateway
				if (MessageBox.Show(CTranslate.translate("#ne.Reboot.Text").Replace("\\n", "\n"), CTranslate.translate("#ne.Reboot.Title"), MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
					frmReboot reboot = new frmReboot();
					reboot.Owner = this;
					reboot.GatewayInfo = gatewayInfo;
					
					// reboot gateway
					if (reboot.ShowDialog().Value) {
						gatewayInfo = reboot.GatewayInfo;
						retVal = true;
					}
					else {
						MessageBox.Show(CTranslate.translate("#ne.RebootError.Text"), CTranslate.translate("#ne.RebootError.Title"));
					}
				}
			}
			
			return retVal;
		}

		/// <summary>
		/// Overloads matching TextChanged and routed events, so both the text boxes and the check
		/// box can mark the form as edited.
		/// </summary>
		void ValueChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			isChanged = true;
		}

		
		void ValueChanged(object sender, RoutedEventArgs e)
		{
			isChanged = true;
		}
		
		/// <summary>
		/// Sends without closing the window, and the result of Apply is not used.
		/// </summary>
		void btnCommit_Click(object sender, RoutedEventArgs e)
		{
			if (ValidateInput())
			{
				Apply();
			}
		}
		
		/// <summary>
		/// Without edits, OK closes with true and does not contact the gateway. After edits, a
		/// validation failure keeps the window open; otherwise the result of Apply becomes the
		/// dialog result.
		/// </summary>
		void btnOK_Click(object sender, RoutedEventArgs e)
		{
			if (isChanged) {
				if (ValidateInput()) {
					if (Apply()) {
						DialogResult = true;
					}
					else {
						DialogResult = false;
					}
				}
			}
			else {
				DialogResult = true;
			}
		}
		
		void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		void cbxUseDHCP_Checked(object sender, RoutedEventArgs e)
		{
			
		}

		void cbxUseDHCP_Click(object sender, RoutedEventArgs e)
		{
			
		}
	}
}
