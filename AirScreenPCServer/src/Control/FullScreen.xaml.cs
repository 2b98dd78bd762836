/*
 * User control whose only code loads the layout defined in its XAML.
 */
using System.Windows.Controls;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// FullScreen.xaml 的交互逻辑
    /// </summary>
    public partial class FullScreen : UserControl
    {
        public FullScreen()
        {
            InitializeComponent();
        }
    }
}
