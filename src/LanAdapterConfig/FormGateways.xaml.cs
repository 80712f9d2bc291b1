/*
 * Shows the LAN gateways found on the network in a list and returns the one the user picks. A
 * non-repeating 1.5 s timer fires on a pool thread. Each tick copies gateways from GatewayManager
 * into the staging collection myGateways on the UI thread, starts a new search and re-arms the
 * timer. Every third tick the staged items are published to myDisplayedGateways, which the list
 * view is bound to, and GatewayManager.Clear is called before the next staging copy. New-gateway
 * events also trigger the staging copy.
 */
using Selsatia.LanGateway;
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Timers;
using System.Windows.Threading;
using Selsatia.Localize;

namespace LanAdapterConfig
{
    /// <summary>
    /// Interaction logic for FormGateways.xaml
    /// </summary>
    public partial class FormGateways : Window
    {
        /// <summary>
        /// Row shown in lvGateway. The GatewayInfo constructor keeps the source object in Gateway
        /// so a selection can hand it back. The string constructor leaves Gateway null.
        /// </summary>
        public class GatewayItem
        {
            public string Name { get; set; }
            public string SerialNumber { get; set; }
            public string Firmware { get; set; }
            public string IPAddress { get; set; }
            public GatewayInfo Gateway { get; set; }

            public GatewayItem(GatewayInfo _gi)
            {
                Gateway = _gi;
                Name = _gi.Name;
                SerialNumber = _gi.SerialNumber;
                Firmware = _gi.Version;
                IPAddress = _gi.IpAddress.ToString();
            }

            public GatewayItem(string _name, string _serial, string _firmware, string _ipadr)
            {
                Name = _name;
                SerialNumber = _serial;
                Firmware = _firmware;
                IPAddress = _ipadr;
            }
        }

        /// <summary>
        /// Ticks per publish cycle: with the 1500 ms timer, myDisplayedGateways is refreshed about
        /// every 3 × 1.5 s = 4.5 s.
        /// </summary>
        const int ClearInterval = 3;
        
        /// <summary>
        /// Staging list, deduplicated by serial number. It is emptied on every publish, so each
        /// cycle starts from what GatewayManager reports.
        /// </summary>
        GatewayItemCollection myGateways;
        /// <summary>
        /// Bound to lvGateway; only SyncGatewayList and ClearGatewayList change it.
        /// </summary>
        GatewayItemCollection myDisplayedGateways;
        Timer myTimer;
        int myClearCounter;
        /// <summary>
        /// Cached delegates handed to Dispatcher.Invoke, so the timer and event threads run these
        /// methods on the UI thread.
        /// </summary>
        SimpleDelegate dlgUpdateGatewayList;
        SimpleDelegate dlgSyncGatewayList;
        SimpleDelegate dlgClearGatewayList;

        public FormGateways()
        {
            InitializeComponent();
            Translate();

            myGateways = new GatewayItemCollection();
            myDisplayedGateways = new GatewayItemCollection();

            lvGateway.ItemsSource = myDisplayedGateways;

            // AutoReset is off and onTimer calls Start at its end. The next tick is therefore
            // timed from when the previous one finished, and ticks never overlap.
            myTimer = new Timer(1500);
            myTimer.AutoReset = false;
            myTimer.Elapsed += onTimer;

            dlgClearGatewayList = new SimpleDelegate(ClearGatewayList);
            dlgSyncGatewayList = new SimpleDelegate(SyncGatewayList);
            dlgUpdateGatewayList = new SimpleDelegate(UpdateGatewayList);


            // Fills the list at once instead of after the first 4.5 s cycle. The display is
            // cleared, staged from GatewayManager, then published if the staged count differs from
            // zero.
            ClearGatewayList();
            UpdateGatewayList();
            SyncGatewayList();

            // The event is static, so Window_Closed must remove this handler or the closed window
            // stays referenced.
            GatewayManager.NewGatewayEvent += OnNewGatewayHandler;
            
            myClearCounter = ClearInterval;
            myTimer.Enabled = true;
        }

        private void Translate()
        {
            Title = CTranslate.translate("#gw.Title");
            btnOK.Content = CTranslate.translate("#gw.btnOK");
            btnCancel.Content = CTranslate.translate("#gw.btnCancel");
            btnSettings.Content = CTranslate.translate("#gw.btnSettings");
            (lvGateway.View as GridView).Columns[0].Header = CTranslate.translate("#gw.lvName");
            (lvGateway.View as GridView).Columns[1].Header = CTranslate.translate("#gw.lvSerialNumber");
            (lvGateway.View as GridView).Columns[2].Header = CTranslate.translate("#gw.lvFirmwareVersion");
            (lvGateway.View as GridView).Columns[3].Header = CTranslate.translate("#gw.lvIPAddress");
        }

        /// <summary>
        /// Runs on a thread-pool thread. The counter goes 3, 2, 1, 0, so every third call publishes
        /// the staged list, then calls GatewayManager.Clear and resets to 3.
        /// </summary>
        private void onTimer(object source, ElapsedEventArgs e)
        {
            myClearCounter--;
            if (myClearCounter == 0)
            {
                // Publishing before GatewayManager.Clear keeps the gateways staged during this
                // cycle. The update below then restages from whatever GatewayManager holds after
                // the clear.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, dlgSyncGatewayList);
                GatewayManager.Clear();
                myClearCounter = ClearInterval;
            }

            // myGateways is also updated and emptied on the UI thread, so this runs there too.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, dlgUpdateGatewayList);

            // The next search starts after the staging copy. The timer is re-armed last, so the
            // following tick waits a full 1.5 s after this work.
            GatewayManager.BeginSearch();

            myTimer.Start();
        }

        /// <summary>
        /// Marshals the staging update to the UI thread at Render priority. Any exception is
        /// swallowed, so it never reaches the code that raised the event.
        /// </summary>
        private void OnNewGatewayHandler(object sender, EventArgs e)
        {
            try
            {
                lvGateway.Dispatcher.Invoke(DispatcherPriority.Render, dlgUpdateGatewayList);
            }
            catch { }
        }

        /// <summary>
        /// A gateway is added once per serial number. With GatewayManager reporting A and B and A
        /// already staged, only a new item for B is added. The inner loop keeps scanning after a
        /// match, which does not change the result.
        /// </summary>
        private void UpdateGatewayList()
        {
            bool need;
            foreach (GatewayInfo gatewayInfo in GatewayManager.Gateways)
            {
                need = true;
                foreach (GatewayItem gi in myGateways)
                {
                    if (gi.SerialNumber == gatewayInfo.SerialNumber) need = false;
                }
                if (need) myGateways.Add(new GatewayItem(gatewayInfo));
            }
        }

        /// <summary>
        /// The display is replaced only when the staged and shown counts differ, so staged {A, C}
        /// against shown {A, B} leaves {A, B} on screen. This runs on the UI thread, so the nested
        /// Dispatcher.Invoke runs ClearGatewayList directly.
        /// </summary>
        private void SyncGatewayList()
        {
            if (myGateways.Count != myDisplayedGateways.Count)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, dlgClearGatewayList);
                foreach (GatewayItem gatewayItem in myGateways)
                {
                    myDisplayedGateways.Add(gatewayItem);
                }
            }
            // Cleared in both branches, so the next cycle restages from GatewayManager.
            myGateways.Clear();
        }

        private void ClearGatewayList()
        {
            myDisplayedGateways.Clear();
        }

        /// <summary>
        /// ObservableCollection raises change notifications, so lvGateway follows Add and Clear
        /// without rebinding.
        /// </summary>
        public class GatewayItemCollection : System.Collections.ObjectModel.ObservableCollection<GatewayItem>
        {
            public GatewayItemCollection()
                : base()
            {
            }
        }

        public delegate void SimpleDelegate();

        /// <summary>
        /// Read by the opener after the dialog closes. It is GatewayInfo.Invalid when nothing is
        /// selected.
        /// </summary>
        public GatewayInfo Gateway
        {
            get { return GetSelectedGatewayInfo(); }
        }

        /// <summary>
        /// Only the first selected item is used.
        /// </summary>
        private GatewayInfo GetSelectedGatewayInfo()
        {
            if (lvGateway.SelectedItems.Count > 0)
                return (lvGateway.SelectedItems[0] as GatewayItem).Gateway;
            else
                return GatewayInfo.Invalid;
        }

        private void lvGateway_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Setting DialogResult closes the modal window. With no selection the dialog simply stays
        /// open.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (lvGateway.SelectedItems.Count > 0)
            {
                this.DialogResult = true;
            }
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings dialog opens only for a valid gateway, so the Invalid result of an
            // empty selection does nothing.
            GatewayInfo gi = GetSelectedGatewayInfo();
            if (gi.IsValid)
            {
                frmNetwork frmNetwork = new frmNetwork();
                frmNetwork.GatewayInfo = gi;
                frmNetwork.Owner = this;
                frmNetwork.ShowDialog();
            }
        }

        /// <summary>
        /// A double-click acts like OK.
        /// </summary>
        private void lvGateway_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lvGateway.SelectedItems.Count > 0)
            {
                this.DialogResult = true;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // A tick already running restarts the timer once more, but without a handler that
            // tick does nothing.
            myTimer.Elapsed -= onTimer;
            myTimer.Enabled = false;
            // Detaches from the static event, so the closed window is no longer called or kept
            // alive.
            GatewayManager.NewGatewayEvent -= OnNewGatewayHandler;
        }
    }
}
