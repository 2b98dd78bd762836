/*
 * User control with no logic beyond loading the layout defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// Close.xaml 的交互逻辑
    /// </summary>
    public partial class Close : UserControl
    {
        public Close()
        {
            InitializeComponent();
        }
    }
}
