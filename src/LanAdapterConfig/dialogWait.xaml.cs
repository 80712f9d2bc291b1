/*
 * Shows a modal dialog that counts down a given number of seconds with a cycling progress bar,
 * then closes itself with a true dialog result. A pool-thread timer ticks every 100 ms. Each tick
 * marshals a bar update onto the UI thread and decrements a shared counter. When the counter
 * reaches zero, the tick invokes Quit on the UI thread.
 */
using System.Timers;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LanAdapterConfig
{
    public partial class dialogWait : Window
    {
        private const int
            WaitTime = 1000;

        /// <summary>
        /// Blocks the caller until the countdown ends, because ShowDialog returns only after Quit
        /// sets DialogResult.
        /// </summary>
        public static void ShowWait(Window owner, string _caption, string _msg, int _time)
        {
            dialogWait dW = new dialogWait(_caption, _msg, _time);
            dW.Owner = owner;
            dW.ShowDialog();
        }

        private delegate void SimpleDelegate();
        private SimpleDelegate
            dlgUpdateView,
            dlgQuit;
        private Timer
            myTickTimer;
        private int
            myTime;

        public dialogWait(string _caption, string _msg, int _time)
        {
            InitializeComponent();
            Title = _caption;
            lblCaption.Content = _msg;
            dlgUpdateView = new SimpleDelegate(UpdateView);
            dlgQuit = new SimpleDelegate(Quit);
            myTickTimer = new Timer(100);
            myTickTimer.AutoReset = true;
            myTickTimer.Elapsed += new ElapsedEventHandler(onTickTimer);
            // Ten 100 ms ticks per unit make _time a count of seconds; for example, 3 gives 30
            // ticks and a bar maximum of 30.
            myTime = _time * 10;
            pBar.Maximum = myTime;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            pBar.Value = pBar.Minimum;
            // Blocks the UI thread for WaitTime before ticking starts, so the dialog stays open
            // about one second longer than requested.
            System.Threading.Thread.Sleep(WaitTime);

            myTickTimer.Enabled = true;
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            myTickTimer.Enabled = false;
        }

        private void onTickTimer(object source, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, dlgUpdateView);
            // Ticks may overlap on pool threads, so the count is decremented atomically.
            if (System.Threading.Interlocked.Decrement(ref myTime) == 0)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, dlgQuit);
            }
        }

        private void Quit()
        {
            myTickTimer.Enabled = false;
            // Setting DialogResult on a window shown with ShowDialog closes it.
            this.DialogResult = true;
        }

        private void UpdateView()
        {
            // Wraps back to the minimum instead of going past Maximum, so the bar cycles while the
            // countdown runs.
            if (pBar.Value == pBar.Maximum)
            {
                pBar.Value = pBar.Minimum;
            }
            else
            {
                pBar.Value = pBar.Value + 1;
            }
        }
    }
}
