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

        public static void Show(string info)
        {
            InfoTip a = new InfoTip();
            a.tbText.Text = info;
            // The window is not laid out before it is shown, so the text is measured here.
            a.tbText.Measure(new Size(a.Width, double.PositiveInfinity));
            a.tbText.Arrange(new Rect(a.tbText.DesiredSize));
            if (a.tbText.ActualHeight > 86)
            {
                a.Height = a.Height + (a.tbText.ActualHeight - 86);
            }
            a.ShowDialog();
        }

        public static void Show(string info, string title)
        {
            InfoTip a = new InfoTip();
            a.tbText.Text = info;
            // The window is not laid out before it is shown, so the text is measured here.
            a.tbText.Measure(new Size(a.Width, double.PositiveInfinity));
            a.tbText.Arrange(new Rect(a.tbText.DesiredSize));
            if (a.tbText.ActualHeight > 86)
            {
                a.Height = a.Height + (a.tbText.ActualHeight - 86);
            }
            a.tbTitle.Text = title;

            a.ShowDialog();
        }
    }
}
