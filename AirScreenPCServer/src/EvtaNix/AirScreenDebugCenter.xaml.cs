/*
 * Debug window that shows performance figures and a scrolling log. The text setters may be called
 * from any thread because they post their updates to the window's dispatcher. LogData queues lines
 * under a lock, and only while the window is shown. A 50 ms DispatcherTimer drains that queue into
 * the log box under the same lock. Closing hides the window instead of destroying it, so the same
 * instance keeps collecting logs once shown again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace EvtaNix
{
    /// <summary>
    /// AirScreenDebugCenter.xaml 的交互逻辑
    /// </summary>
    public partial class AirScreenDebugCenter : Window
    {
        private System.Windows.Threading.DispatcherTimer logTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Shared between LogData callers and the timer tick, so it is touched only inside
        /// lock(this).
        /// </summary>
        private Queue<string> logQueue = new Queue<string>();
        internal bool drawOnDebugWindow = false;
        // IsVisible may be read on the UI thread only, so LogData reads this copy of it.
        private bool isShown = false;
        public AirScreenDebugCenter()
        {
            this.InitializeComponent();
            // Keeps isShown in step with visibility, which stops LogData queueing lines while the
            // window is hidden.
            IsVisibleChanged += (sender, e) => isShown = (bool)e.NewValue;
            logTimer.Tick += logTimer_Tick;
            logTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            logTimer.Start();
        }

        public AirScreenDebugCenter(Window owner) : this()
        {
            this.Owner = owner;
        }

        /// <summary>
        /// Closing only hides the window, so PQSWD + Return can show it again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

        public void SetPerformanceText(string value)
        {
            // BeginInvoke returns without waiting, so the caller's thread never blocks on the UI
            // thread.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                PerformanceStatus.Text = value;
            }));
        }

        public void SetFrameLatencyText(string value)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                H264FrameLatency.Text = value;
            }));
        }

        public void SetCapturePerformanceText(string value)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
            {
                CapturePerformanceStatus.Text = value;
            }));
        }

        /// <summary>
        /// Counts lines appended since the log box was last cleared by the timer.
        /// </summary>
        private int totalCount = 0;
        void logTimer_Tick(object sender, EventArgs e)
        {
            lock (this)
            {
                while (logQueue.Count > 0)
                {
                    var log = logQueue.Dequeue();
                    logBlock.AppendText(log+ Environment.NewLine);
                    totalCount++;
                    // After 6000 appended lines the box is emptied and counting restarts, which
                    // bounds how much text it holds.
                    if (totalCount > 6000)
                    {
                        totalCount = 0;
                        logBlock.Clear();
                    }
                }
                // Scrolling happens once per tick, after the whole batch is appended, instead of
                // once per line.
                if (AutoScroll.IsChecked == true)
                {
                    scrollViewer1.ScrollToEnd();
                }
            }
        }

        public void LogData(string tag, string log)
        {
            lock (this)
            {
                if (isShown)
                {
                    logQueue.Enqueue(tag + ", " + log);
                }
            }

        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            logBlock.Text = "";
        }
    }
}
