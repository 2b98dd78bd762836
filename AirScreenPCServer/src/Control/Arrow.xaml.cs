/*
 * Builds an arrow-head user control whose RenderTransform is a RotateTransform by the given angle
 * in degrees, so its orientation is fixed at construction.
 */
using System.Windows.Controls;

namespace AirScreenPCServer.Control
{
    /// <summary>
    /// Arrow.xaml 的交互逻辑
    /// </summary>
    public partial class Arrow : UserControl
    {
        public Arrow(double angle)
        {
            InitializeComponent();
            System.Windows.Media.RotateTransform rotateTransform = new System.Windows.Media.RotateTransform(angle);
            this.RenderTransform = rotateTransform;
        }
    }
}
