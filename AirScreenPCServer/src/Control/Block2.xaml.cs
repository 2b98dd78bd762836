/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// Block2.xaml 的交互逻辑
    /// </summary>
    public partial class Block2 : System.Windows.Controls.UserControl
    {
        public Block2()
        {
            this.InitializeComponent();

        }
    }
}
