using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AirScreenPCServer
{
    /// <summary>
    /// InfoTip.xaml 的交互逻辑
    /// </summary>
    public partial class InfoTip : Window
    {
        public InfoTip()
        {
            this.InitializeComponent();
        }

        #region ButtonMouseEvent
        private void btn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handled here, the title bar's DragMove does not start and swallow the mouse-up.
            e.Handled = true;
        }

        private void btn_MouseEnter(object sender, MouseEventArgs e)
        {

        }
        private void btn_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void btn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Both buttons only close the window, so the caller cannot tell Ok from Close.
            if (sender.Equals(Close_btn))
            {
                this.Close();
            }
            else if (sender.Equals(Ok_btn))
            {
                this.Close();
            }
        }
        #endregion


        #region WindowMouseEvent
        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        private void Title_MouseEnter(object sender, MouseEventArgs e)
        {
        }
        private void Title_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        #endregion

        /// <summary>
        /// The title stays empty, as it is in the layout.
        /// </summary>
        public static void Show(string info)
        {
            Show(info, "");
        }

        public static void Show(string info, string title)
        {
            InfoTip tip = new InfoTip();
            tip.tbText.Text = info;
            // The window is not laid out before it is shown, so the text is measured here.
            tip.tbText.Measure(new Size(tip.Width, double.PositiveInfinity));
            tip.tbText.Arrange(new Rect(tip.tbText.DesiredSize));
            // The layout fits 86 units of text; taller text grows the window by the excess, e.g.
            // text 120 high adds 34.
            if (tip.tbText.ActualHeight > 86)
            {
                tip.Height = tip.Height + (tip.tbText.ActualHeight - 86);
            }
            tip.tbTitle.Text = title;

            // ShowDialog blocks the caller until the tip is closed.
            tip.ShowDialog();
        }
    }
}
