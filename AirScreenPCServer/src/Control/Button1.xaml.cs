using System.Windows;
using System.Windows.Controls;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// Button1.xaml 的交互逻辑
    /// </summary>
    public partial class Button1 : UserControl
    {
        /// <summary>
        /// Placeholder control; it has no behaviour of its own.
        /// </summary>
        public Button1()
        {
            InitializeComponent();
        }
    }
}
