using System.Windows.Controls;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// Setting.xaml 的交互逻辑
    /// </summary>
    public partial class Setting : UserControl
    {
        /// <summary>
        /// Placeholder control; it has no behaviour of its own.
        /// </summary>
        public Setting()
        {
            InitializeComponent();
        }
    }
}
