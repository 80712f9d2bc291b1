/*
 * Runs a modal progress dialog that reboots a LAN gateway and waits for it to come back. On load
 * it sends the reboot over a GatewayProxy, clears the gateway list and then starts two timers. One
 * restarts a gateway search every five seconds, and the other polls every half second for the
 * gateway's serial number and advances the progress bar. Once the gateway reappears the dialog
 * waits about six more seconds, checks portal access and closes with true; a failed reboot or
 * Cancel closes it with false. GatewayInfo must be set before the window loads, because both the
 * reboot and the polling read it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Resources;
using System.Threading;
using System.Windows.Threading;

using Selsatia.LanGateway;
using Selsatia.Localize;
using System.Net.NetworkInformation;

namespace LanAdapterConfig
{
    public partial class frmReboot : Window
    {
        /// <summary>
        /// Pause in milliseconds before searching starts, and between the progress steps in Quit.
        /// </summary>
        private const int WaitTime = 1000;
        /// <summary>
        /// These delegates are passed to Dispatcher.Invoke because the System.Timers callbacks run
        /// off the UI thread.
        /// </summary>
        private delegate void SimpleDelegate();
        private SimpleDelegate dlgUpdateView;
        private SimpleDelegate dlgQuit;
        private System.Timers.Timer mySearchTimer;
        private System.Timers.Timer myFindTimer;
        
        private GatewayInfo gatewayInfo = null;


        public frmReboot()
        {
            InitializeComponent();
            Translate();
            dlgUpdateView = new SimpleDelegate(UpdateView);
            dlgQuit = new SimpleDelegate(Quit);
            mySearchTimer = new System.Timers.Timer(5000);
            mySearchTimer.AutoReset = true;
            mySearchTimer.Elapsed += onSearchTimer;
            myFindTimer = new System.Timers.Timer(500);
            myFindTimer.AutoReset = true;
            myFindTimer.Elapsed += onFindTimer;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            pBar.Value = pBar.Minimum;
            Reboot();
            // A failed reboot has closed the dialog already, so nothing is searched.
            if (this.DialogResult == false)
                return;
            GatewayManager.Clear();
            Thread.Sleep(WaitTime);
            mySearchTimer.Enabled = true;
            myFindTimer.Enabled = true;
        }

        /// <summary>
        /// Stops both timers whenever the window unloads, however it was closed.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            myFindTimer.Enabled = false;
            mySearchTimer.Enabled = false;
        }

        /// <summary>
        /// Holds the gateway to reboot on entry and, after success, the entry the search found.
        /// </summary>
        public GatewayInfo GatewayInfo
        {
            get { return gatewayInfo; }
            set { gatewayInfo = value; }
        }

        private void Translate()
        {
            Title = CTranslate.translate("#re.Title");
            lblCaption.Content = CTranslate.translate("#re.lblCaption");
            btnCancel.Content = CTranslate.translate("#re.btnCancel");
        }

        #region private

        private void onSearchTimer(object source, System.Timers.ElapsedEventArgs e)
        { 
            GatewayManager.BeginSearch();
        }

        /// <summary>
        /// Looks the gateway up by serial number among the search results; a valid entry replaces
        /// the stored one and ends the wait, otherwise the progress bar moves one step.
        /// </summary>
        private void onFindTimer(object source, System.Timers.ElapsedEventArgs e)
        {
            GatewayInfo gwInfo = GatewayManager.Get(gatewayInfo.SerialNumber);
            if (gwInfo.IsValid == true)
            {
                gatewayInfo = gwInfo;
                this.Dispatcher.Invoke(DispatcherPriority.Normal,dlgQuit);
            }
            else
            {    
               this.Dispatcher.Invoke(DispatcherPriority.Normal, dlgUpdateView);
            }
        }

        /// <summary>
        /// Stops both timers first so no further searches or polls begin, then shows six one-second
        /// progress steps before checking the portal.
        /// </summary>
        private void Quit()
        {
            // A find callback queued before the timers stopped, or after Cancel, ends here.
            if (myFindTimer.Enabled == false)
                return;
            myFindTimer.Enabled = false;
            mySearchTimer.Enabled = false;
            for (int iCntr = 0; iCntr < 6; iCntr++)
            {
                System.Threading.Thread.Sleep(WaitTime);
                this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle,dlgUpdateView);
            }
            // Cancel or the close button may have closed the dialog during the pauses.
            if (this.IsVisible == false)
                return;
            if (CheckPortalAccess() == false)
            {
                MessageBox.Show (CTranslate.translate ("#mw.NoConnectionToPortal.Text"),
            CTranslate.translate ("#mw.NoConnectionToPortal.Title"));
            }
            this.DialogResult = true;
        }

        /// <summary>
        /// A failed connect or any exception sets DialogResult to false, which Window_Loaded
        /// checks; an open connection is closed in every case.
        /// </summary>
        private void Reboot()
        {
            GatewayProxy proxy = new GatewayProxy();
            try
            {
                if (proxy.ConnectTo(gatewayInfo) == true)
                {
                    proxy.Reboot();
                }
                else
                {
                    MessageBox.Show ("Can not connect Langateway <Reboot>");
                    this.DialogResult = false;
                }
            }
            catch
            {
                this.DialogResult = false;
            }
            finally
            {
                if (proxy.IsConnected == true)
                {
                    proxy.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Opens a separate connection and returns true only when the gateway reports STATUS_OK for
        /// its weather data state; any exception counts as no access.
        /// </summary>
        private bool CheckPortalAccess()
        {
            bool isValid = false;
            GatewayProxy proxy = null;
            try
            {
                proxy = new GatewayProxy();
                if (proxy.ConnectTo(gatewayInfo))
                {
                    GatewayStatus state = proxy.WeatherDataState();
                    isValid = (state == GatewayStatus.STATUS_OK);
                }
            }
            catch
            {
                isValid = false;
            }
            finally
            {
                if (proxy != null && proxy.IsConnected == true)
                {
                    proxy.CloseConnection();
                }
            }
            return isValid;
        }

        /// <summary>
        /// Adds one step and wraps to the minimum at the maximum, so the bar keeps cycling while
        /// waiting.
        /// </summary>
        private void UpdateView()
        {
            if (pBar.Value == pBar.Maximum)
            {
                pBar.Value = pBar.Minimum;
            }
            else
            {
                pBar.Value += 1;
            }
        }

        # endregion

        #region events

        /// <summary>
        /// The timers stop before the dialog closes, so later find callbacks see them disabled and
        /// Quit returns early.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            myFindTimer.Enabled = false;
            mySearchTimer.Enabled = false;
            this.DialogResult = false;
        }

        # endregion
    }
}
