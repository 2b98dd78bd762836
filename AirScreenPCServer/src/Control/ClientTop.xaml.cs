/*
 * Overlay for one client's view that raises FullScreenClient when the background or full-screen
 * button is clicked and DeleteClient when the close button is clicked, shows status text, and lets
 * the user drag the info bar vertically. A click counts only if the button went down and came up
 * on the same element, tracked by one pressed flag per element.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System;
using System.Windows.Media;
using System.Windows.Threading;
namespace AirScreenPCServer.Control
{
    /// <summary>
    /// ClientTop.xaml 的交互逻辑
    /// </summary>
    public partial class ClientTop : UserControl
    {
        public ClientTop()
        {
            InitializeComponent();
        }

        public delegate void FullScreenClientDelegate();
        public FullScreenClientDelegate FullScreenClient;
        public delegate void DeleteClientDelegate();
        public DeleteClientDelegate DeleteClient;
        /// <summary>
        /// Runs on the application's UI dispatcher and waits for it, so callers on other threads
        /// can update the text.
        /// </summary>
        public void SetInfo(string info)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    this.InfoText.Text = info;
                }));

        }

        private bool isClickPressed;
        private void Background_MouseDown(object sender, MouseButtonEventArgs e)
        {
            isClickPressed = true;
        }

        private void Background_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isClickPressed)
            {
                if (FullScreenClient != null)
                    FullScreenClient();
            }
            isClickPressed = false;
        }

        /// <summary>
        /// Releasing outside the background must not count as a click, so leaving clears the flag.
        /// </summary>
        private void Background_MouseLeave(object sender, MouseEventArgs e)
        {
            isClickPressed = false;
        }
        private bool isCloseClickPressed;
        private void Close_MouseDown(object sender, MouseButtonEventArgs e)
        {
            isCloseClickPressed = true;
            // Marking the event handled stops it bubbling to handlers higher in the element tree.
            e.Handled = true;
        }

        private void Close_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isCloseClickPressed)
            {
                if (DeleteClient != null)
                    DeleteClient();
            }
            isCloseClickPressed = false;
            e.Handled = true;
        }

        private bool isInfoBarPressed;
        private Point lastInfoBarPoint;
        /// <summary>
        /// The start point is taken relative to this control, not the bar, so the reference frame
        /// stays fixed while the bar moves; mouse capture keeps move and up events arriving if the
        /// pointer slips off the bar.
        /// </summary>
        private void InfoBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            lastInfoBarPoint = e.GetPosition(this);
            isInfoBarPressed = true;
            InfoBar.CaptureMouse();
        }

        private void InfoBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (isInfoBarPressed)
            {
                Point newInfoBarPoint = e.GetPosition(this);
                // Moving the pointer down gives positive delta.Y and lowers the bar, so Bottom
                // shrinks. Example: control 300 high, bar 40 high, Bottom 250, pointer up 20 gives
                // 270, clamped to 260; a result below 0 becomes 0.
                Vector delta = newInfoBarPoint - lastInfoBarPoint;
                double canvasBottom = Canvas.GetBottom(InfoBar);
                canvasBottom -= delta.Y;
                if (canvasBottom >= this.ActualHeight - InfoBar.ActualHeight)
                {
                    canvasBottom = this.ActualHeight - InfoBar.ActualHeight;
                }
                else if (canvasBottom < 0)
                {
                    canvasBottom = 0;
                }
                Canvas.SetBottom(InfoBar, canvasBottom);

                lastInfoBarPoint = newInfoBarPoint;
            }

        }

        private void InfoBar_MouseUp(object sender, MouseButtonEventArgs e)
        {
            isInfoBarPressed = false;
            InfoBar.ReleaseMouseCapture();
        }

        /// <summary>
        /// A resize puts the bar back at the bottom-left, which also gives Canvas.Bottom a value
        /// before the first drag.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Canvas.SetBottom(InfoBar, 0.0);
            Canvas.SetLeft(InfoBar, 0.0);
        }

        private bool isFullScreenClickPressed;
        private void FullScreen_MouseDown(object sender, MouseButtonEventArgs e)
        {
            isFullScreenClickPressed = true;
            e.Handled = true;
        }

        private void FullScreen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isFullScreenClickPressed)
            {
                if (FullScreenClient != null)
                    FullScreenClient();
            }
            isFullScreenClickPressed = false;
            e.Handled = true;
        }
        public void SetBackground(Brush b)
        {
            Bgd.Background = b;
        }
    }
}
